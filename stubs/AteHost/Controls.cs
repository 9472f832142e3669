// Stand-in for the test executive's application framework: the Set Up tab base class, the
// persistent WinForms controls that keep their ConfigVar in Config, report header types,
// the application event sink and the [ATEApplication] marker.
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using TestStepLib.Objects;
using TestStepLib.ReportHeader;

namespace TestStepLib
{
	internal interface IPersistentControl
	{
		void RefreshFromConfig();
	}

	public delegate void TestFilterChangedHandler(TestFilter filter, bool bResetRequired, CancelEventArgs e);

	// Base of an application's Set Up tab.
	public class CustomDeviceDescription : UserControl
	{
		public event TestFilterChangedHandler TestFilterChanged;	// the host (or a test) may cancel

		public bool LoadingProject { get; private set; }

		public virtual void RefreshControlsFromSettings()
		{
			RefreshFromConfig(this);
		}

		public virtual ReportHeaderGroup[] GetReportHeaderGroups()
		{
			return new ReportHeaderGroup[0];
		}

		protected virtual TestFilter mOnNeedStartupFilter()
		{
			return null;
		}

		// Called after a project's settings are applied.
		protected virtual void ProjectLoaded()
		{
			Invalidate();
		}

		public TestFilter GetStartupFilter()
		{
			return mOnNeedStartupFilter();
		}

		// What the host does when it loads a project: settings in, controls refreshed, tab told.
		public void LoadProject(IDictionary settings)
		{
			LoadingProject = true;
			foreach (DictionaryEntry entry in settings)
				Config.GetInstance().SetVariable((string) entry.Key, (string) entry.Value);
			RefreshControlsFromSettings();
			LoadingProject = false;
			ProjectLoaded();
		}

		protected bool RaiseTestFilterChanged(TestFilter filter, bool bUiInvoked, bool bResetRequired)
		{
			CancelEventArgs e = new CancelEventArgs();
			if (TestFilterChanged != null) TestFilterChanged(filter, bResetRequired, e);
			return e.Cancel;
		}

		private static void RefreshFromConfig(Control parent)
		{
			foreach (Control control in parent.Controls)
			{
				if (control is IPersistentControl)
					((IPersistentControl) control).RefreshFromConfig();
				else
					RefreshFromConfig(control);
			}
		}
	}

	// A drop-down of Choices that keeps the chosen text in Config; a user's choice raises
	// ChoiceChanged, and a cancel there puts the old choice back.
	public class PersistentOptionSet : UserControl, IPersistentControl
	{
		public enum eControlType { DropDownList, RadioButtons }
		public enum OrientationType { Horizontal, Vertical }

		private ComboBox m_Combo = new ComboBox();
		private string[] m_astrChoices = new string[0];
		private string m_strConfigVar = "";
		private int m_nIndex = -1;
		private bool m_bQuiet;

		public event CancelEventHandler ChoiceChanged;

		public eControlType ControlType { get; set; }
		public OrientationType Orientation { get; set; }
		public Hashtable EnumChoiceMap { get; set; }
		public string ReportFieldName { get; set; }
		public string RemoteLabel { get; set; }
		public string RemoteDescription { get; set; }

		public PersistentOptionSet()
		{
			m_Combo.DropDownStyle = ComboBoxStyle.DropDownList;
			m_Combo.Dock = DockStyle.Fill;
			m_Combo.SelectedIndexChanged += new EventHandler(OnComboChanged);
			Controls.Add(m_Combo);
		}

		public string[] Choices
		{
			get { return m_astrChoices; }
			set
			{
				m_astrChoices = value;
				m_bQuiet = true;
				m_Combo.Items.Clear();
				m_Combo.Items.AddRange(value);
				m_bQuiet = false;
				RefreshFromConfig();
			}
		}

		public string ConfigVar
		{
			get { return m_strConfigVar; }
			set { m_strConfigVar = value; RefreshFromConfig(); }
		}

		private int m_nDefaultChoiceIndex;
		public int DefaultChoiceIndex
		{
			get { return m_nDefaultChoiceIndex; }
			set { m_nDefaultChoiceIndex = value; RefreshFromConfig(); }
		}

		public string GetValueString()
		{
			return m_Combo.SelectedIndex >= 0 ? m_astrChoices[m_Combo.SelectedIndex] : "";
		}

		public void SelectValue(string strValue)
		{
			int nIndex = Array.IndexOf(m_astrChoices, strValue);
			if (nIndex < 0) return;
			ShowChoice(nIndex);
			Keep();
		}

		// The Config value when it is a choice, else the same place in the list, else the default.
		// While a project loads, a changed choice raises ChoiceChanged as a user's would.
		public void RefreshFromConfig()
		{
			Config config = Config.GetInstance();
			int nIndex = config.Contains(m_strConfigVar) ? Array.IndexOf(m_astrChoices, config.GetVariable(m_strConfigVar)) : -1;
			if (nIndex < 0) nIndex = m_nIndex >= 0 ? Math.Min(m_nIndex, m_astrChoices.Length - 1) : m_nDefaultChoiceIndex;
			if (nIndex < 0 || nIndex >= m_astrChoices.Length) return;
			Control tab = Parent;
			while (tab != null && !(tab is CustomDeviceDescription)) tab = tab.Parent;
			if (tab != null && ((CustomDeviceDescription) tab).LoadingProject)
				m_Combo.SelectedIndex = nIndex;
			else
				ShowChoice(nIndex);
		}

		private void ShowChoice(int nIndex)
		{
			m_bQuiet = true;
			m_Combo.SelectedIndex = nIndex;
			m_nIndex = nIndex;
			m_bQuiet = false;
		}

		private void Keep()
		{
			if (m_strConfigVar != "") Config.GetInstance().SetVariable(m_strConfigVar, GetValueString());
		}

		private void OnComboChanged(object sender, EventArgs args)
		{
			if (m_bQuiet) return;
			CancelEventArgs e = new CancelEventArgs();
			if (ChoiceChanged != null) ChoiceChanged(this, e);
			if (e.Cancel)
				ShowChoice(m_nIndex);
			else
			{
				m_nIndex = m_Combo.SelectedIndex;
				Keep();
			}
		}
	}
}

namespace TestStepLib.Objects
{
	public interface IProvideReportHeaderItem
	{
		ReportHeaderItem GetHeaderItem();
	}

	// A check box that keeps its state in Config.
	public class PersistentCheckBox : CheckBox, IPersistentControl
	{
		private string m_strConfigVar = "";

		public string ReportFieldName { get; set; }
		public bool ShowInReport { get; set; }
		public string RemoteLabel { get; set; }
		public string RemoteDescription { get; set; }

		public string ConfigVar
		{
			get { return m_strConfigVar; }
			set { m_strConfigVar = value; RefreshFromConfig(); }
		}

		public void RefreshFromConfig()
		{
			Config config = Config.GetInstance();
			if (config.Contains(m_strConfigVar)) Checked = bool.Parse(config.GetVariable(m_strConfigVar));
		}

		protected override void OnCheckedChanged(EventArgs e)
		{
			if (m_strConfigVar != "") Config.GetInstance().SetVariable(m_strConfigVar, Checked.ToString());
			base.OnCheckedChanged(e);
		}
	}

	// A text box whose text goes into the report header; a loaded project gives it under the control's name.
	public class PersistentTextbox : TextBox, IProvideReportHeaderItem, IPersistentControl
	{
		public string ReportHeaderName { get; set; }
		public string RemoteLabel { get; set; }
		public string RemoteDescription { get; set; }

		public void RefreshFromConfig()
		{
			if (Config.GetInstance().Contains(Name)) Text = Config.GetInstance().GetVariable(Name);
		}

		public ReportHeaderItem GetHeaderItem()
		{
			return new ReportHeaderItem(ReportHeaderName, Text);
		}
	}

	// An editable combo box of Choices whose text goes into the report header; a loaded project gives
	// the text under the control's name.
	public class PersistentCfgCombo : ComboBox, IProvideReportHeaderItem, IPersistentControl
	{
		public string ReportFieldName { get; set; }
		public string RemoteLabel { get; set; }
		public string RemoteDescription { get; set; }

		public void RefreshFromConfig()
		{
			if (Config.GetInstance().Contains(Name)) Text = Config.GetInstance().GetVariable(Name);
		}

		public string[] Choices
		{
			get { string[] astrItems = new string[Items.Count]; Items.CopyTo(astrItems, 0); return astrItems; }
			set { Items.Clear(); Items.AddRange(value); }
		}

		public int DefaultChoiceIndex
		{
			get { return SelectedIndex; }
			set { if (value >= 0 && value < Items.Count) SelectedIndex = value; }
		}

		public ReportHeaderItem GetHeaderItem()
		{
			return new ReportHeaderItem(ReportFieldName, Text);
		}
	}

	// The host calls these at start, project load and exit.
	public abstract class AppEventSink
	{
		public abstract void OnAppStartup();
		public abstract bool OnLoadProject(Version appVersion);
		public abstract void OnAppExit();
	}
}

namespace TestStepLib.ReportHeader
{
	public class ReportHeaderItem
	{
		public readonly string Name;
		public readonly string Value;
		public ReportHeaderItem(string strName, string strValue)
		{
			Name = strName;
			Value = strValue;
		}
	}

	public class ReportHeaderGroup
	{
		public string GroupName = "";
		public ArrayList ReportHeaderItems = new ArrayList();
	}
}

namespace AutomatedTestEngine
{
	// Marks the class the host shows as the application's Set Up tab.
	[AttributeUsage(AttributeTargets.Class)]
	public class ATEApplicationAttribute : Attribute
	{
	}
}
