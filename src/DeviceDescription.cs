/*
 * A WinForms setup page for an FBDIMM test application: the user picks fixture, signal and speed,
 * and the page turns that choice into a TestFilter of test IDs. A change to any option control
 * goes through an Update* method, which compares the control with the shared DutModel/AppModel
 * singletons and, on a difference, calls ApplyTestFilter. ApplyTestFilter raises the filter change
 * and, unless it is cancelled, copies the control values into the models. mUpdateUI then pushes
 * model state back into the DUT-control and SigTest controls, guarded against re-entry. Test ID
 * arrays are built once in the constructor, and report header items are collected by walking the
 * control tree.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TestStepLib;
using AutomatedTestEngine;
using TestStepLib.Objects;
using TestStepLib.ReportHeader;


namespace Agilent.Velmevio.Apps.FBDIMM
{
    /// <summary>
    /// Summary description for FBDIMMDeviceDescription.
    /// </summary>
    [ATEApplication]
    public class FBDIMMDeviceDescription : CustomDeviceDescription
    {
        private PersistentCfgCombo pcboOverallDeviceID;
        private System.Windows.Forms.Label lblDeviceID;
        private PersistentCfgCombo pcboOverallDeviceDescription;
        private Label lblFixture;
        private Label label2;
        private Label lblUserDescription;
        private Label label1;
        private PersistentOptionSet optFixture;
        private PictureBox pictureBox1;
        private ImageList imageList1;
        private GroupBox grpDutDescription;
        private GroupBox grpDutControlPanel;
        private PersistentCheckBox pchkAutomateDutCommands;
        private PersistentCheckBox pchkKeepConsoleOnTop;
        private GroupBox grpClockSource;
        private PersistentOptionSet optDataRate; // Clock and Data
        private System.ComponentModel.IContainer components;
        private Button btnRestartConsole;
        private Label label3;
        private PersistentTextbox txtSigTestLocation;
        private PersistentTextbox txtSigTestTemplateLocation;
        private GroupBox grpSigTest;
        private Button btnSelectSigTest;
        private Button btnSelectSigTestTemplate;
        private PersistentCheckBox pchkEnableDutControl;
        private Label lblEnvironment;
        private PersistentTextbox txtEnvironment;
        private Button btnEnvironment;
        private Label lblSignalToMeasure;
        private PersistentOptionSet optSignal;
        private PersistentCheckBox pchkVerifySpeed;
        /// <summary>
        /// Re-entry guard for mUpdateUI: the CheckedChanged handlers and Paint both call mUpdateUI,
        /// and mUpdateUI itself sets Checked on several checkboxes.
        /// </summary>
        private bool mbUpdating = false;
        private Button btnStartIbist;
        private Button btnResetAmb;

        // Test IDs for the various possible execution modes.
        int[] AmbDimmClock133TestIDs = null;
        int[] AmbDimmClock167TestIDs = null;
        int[] AmbDimmClock200TestIDs = null;
        int[] AmbDimmData3_2TestIDs = null;
        int[] AmbDimmData4_0TestIDs = null;
        int[] AmbDimmData4_8TestIDs = null;
        int[] MotherboardClock133TestIDs = null;
        int[] MotherboardClock167TestIDs = null;
        int[] MotherboardClock200TestIDs = null;
        int[] MotherboardData3_2TestIDs = null;
        int[] MotherboardData4_0TestIDs = null;
        /// <summary>
        /// Shown by mUpdateUI only when the scope lacks deep memory; clicking it explains why
        /// jitter tests are missing.
        /// </summary>
        LinkLabel llRestrictions;
        int[] MotherboardData4_8TestIDs = null;

        /// <summary>
        /// True from construction until the first RefreshControlsFromSettings call, which then
        /// skips the model update and filter step and clears the flag.
        /// </summary>
        bool bInitializing;
        /// <summary>
        /// Indices into imageList1 used by MakeTestFilter to pick the picture for each fixture;
        /// they must match the image order in the ImageStream resource.
        /// </summary>
        int MotherboardPictureIndex = 0;
        int AMBPictureIndex = 1;
        int DIMMPictureIndex = 2;

        /// <summary>
        /// FillTestContainers runs before InitializeComponent and only here, so the test lists
        /// reflect the DeepMemory flag at construction time.
        /// </summary>
        public FBDIMMDeviceDescription()
        {
            bInitializing = true;
            FillTestContainers(AppModel.I().DeepMemory);

            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary>
        /// In JEDEC applications, RefreshControlsFromSettings() is legal to call to update all the controls.
        /// </summary>
        public override void RefreshControlsFromSettings()
        {
            // Base call reloads controls from settings; on every call after the first, UpdateModel
            // pushes those values into the models and the filter is reapplied with reset required
            // and the restore flag set, so ApplyTestFilter does not sync the models a second time.
            base.RefreshControlsFromSettings();
            if (!bInitializing)
            {
                UpdateModel();
                ApplyTestFilter(new CancelEventArgs(), true, true);
            }
            bInitializing = false;
        }

        /// <summary>
        /// Fill the test ID lists being used.
        /// </summary>
        private void FillTestContainers(bool bDeepMemory)
        {
            // Builds the twelve lists from comma strings. Each clock list is one rate-specific
            // wakeup ID plus a shared set; the three data lists per fixture are parsed from the
            // same string into separate arrays. Example: AmbDimmClock133TestIDs gets "1," plus 13
            // shared IDs, 14 entries; MotherboardClock133TestIDs has 14 entries without deep
            // memory and 16 with it (12400 and 12600 added).
            string strTestIDs;

            strTestIDs = "300,305,400,405,500,600,700,750,800,900,905,1000,1100" ;
            FillTestContainer(ref AmbDimmClock133TestIDs, "1," + strTestIDs); // Add the CTC wakeup test for Clock
            FillTestContainer(ref AmbDimmClock167TestIDs, "100," + strTestIDs); // Add the CTC wakeup test for Clock
            FillTestContainer(ref AmbDimmClock200TestIDs, "200," + strTestIDs); // Add the CTC wakeup test for Clock

            // The trailing comma here, and the one at the end of each optional deep-memory chunk,
            // keep the pieces joined with exactly one comma, so no empty token appears.
            strTestIDs = "20000,20005,20100,20105,20200,20205,20300,20305,20350,20355,20400,20405,20500,20510,20520,20600,20610,20620,20700,20705,20800,20805,20900,20905,21000,21005,21100,21105,21200,21300,21305,21310,21315,21320,21325,21330,21335,21340,21345,21350,21355,21400,21405,21410,21415,21420,21425," ;
            strTestIDs += (bDeepMemory ? "21600,21605,21610,21615,21620,21625," : "");
            strTestIDs += "21900,21910,21920,21930,21940,21950,22000,22010,22020,25000,25005,25010,25015,25020,25025,25100,25105,25110,25115,25120,25125";
            FillTestContainer(ref AmbDimmData3_2TestIDs, strTestIDs);
            FillTestContainer(ref AmbDimmData4_0TestIDs, strTestIDs);
            FillTestContainer(ref AmbDimmData4_8TestIDs, strTestIDs);

            strTestIDs = (bDeepMemory ? "12600," : "");
            strTestIDs += "10300,10305,10400,10405,10500,10600,10700,10750,10800,10900,10905,11000,11100";
            FillTestContainer(ref MotherboardClock133TestIDs, "10000," + (bDeepMemory ? "12400," : "") + strTestIDs);
            FillTestContainer(ref MotherboardClock167TestIDs, "10100," + (bDeepMemory ? "12400," : "") + strTestIDs);
            FillTestContainer(ref MotherboardClock200TestIDs, "10200," + (bDeepMemory ? "12500," : "") + strTestIDs);

			strTestIDs = "30000,30005,30010,30015,30020,30025,30100,30105,30200,30205,30300,30400,30405,30410,30415,30420,30425,30430,30435,30440,30445,30450,30455,";
			strTestIDs += (bDeepMemory ? "30800,30805,30810,30815,30820,30825," : "");
			strTestIDs += (bDeepMemory ? "31000,31005,31010,31015,31020,31025," : "");
			strTestIDs += "31400,31410,31420,31430,31440,31450,31500,31505,31510,31515,31520,31525,31600,31605,31610,31615,31620,31625,35000,35005,35010,35015,35020,35025,35100,35105,35110,35115,35120,35125,36000";
			FillTestContainer(ref MotherboardData3_2TestIDs, strTestIDs);
			FillTestContainer(ref MotherboardData4_0TestIDs, strTestIDs);
			FillTestContainer(ref MotherboardData4_8TestIDs, strTestIDs);
		}

		/// <summary>
		/// Allocates one slot per comma-separated token, so an empty token is not dropped but
		/// leaves 0 in its slot: "1,,2" gives {1,0,2}, and "1,2," gives {1,2,0}. A non-numeric
		/// token makes int.Parse throw FormatException.
		/// </summary>
		private void FillTestContainer(ref int[] Destination, string strIds)
		{
			string[] strTokens = strIds.Split(',');
			Destination = new int[strTokens.Length];
			for (int i = 0; i < strTokens.Length; i++)
			{
				string strTest = strTokens[i];
				if (strTest != "")
					Destination[i] = int.Parse(strTest);
			}
		}

		/// <summary>
		/// Report header support. There can be multiple ReportHeaderGroups, with multiple ReportHeaderItems contained therein.
		/// </summary>
		/// <returns></returns>
		public override TestStepLib.ReportHeader.ReportHeaderGroup[] GetReportHeaderGroups()
		{
			// No report header while hosted in the designer; otherwise one "Test Environment"
			// group holding an item from each report-capable control, in Controls collection
			// order.
			if (DesignMode)
				return null;
			ArrayList Groups = new ArrayList();

			TestStepLib.ReportHeader.ReportHeaderGroup TEGroup = new ReportHeaderGroup();
			TEGroup.GroupName = "Test Environment";

			ArrayList StatesHeaderItems = new ArrayList();   // The ReportHeader will make a copy of this at construction.
			foreach (Control c in Controls)
			{
				RecursiveHandleControls(StatesHeaderItems, c);
			}

			TEGroup.ReportHeaderItems = StatesHeaderItems;
			Groups.Add(TEGroup);

			return (ReportHeaderGroup[])Groups.ToArray(typeof(ReportHeaderGroup));		// Copies into the array
		}

		/// <summary>
		/// Depth-first walk: if the control's type implements IProvideReportHeaderItem, its item is
		/// added and its children are not searched; otherwise each child is searched in turn.
		/// Returns true when any item was added in this subtree.
		/// </summary>
		public bool RecursiveHandleControls(ArrayList HeaderItems, Control c)
		{
			bool found = false;
			Type [] ifaces =  c.GetType().GetInterfaces();
			if (ifaces != null)
			{
				foreach( Type i in ifaces)
				{
					if (i.Equals(typeof(TestStepLib.Objects.IProvideReportHeaderItem)))
					{
						found = true;
						break;
					}
				}
				if (found)
				{
					HeaderItems.Add(((TestStepLib.Objects.IProvideReportHeaderItem)c).GetHeaderItem());
				}
			}

			if (!found)
			{
				// Not found directly, so recursively check containedGroupboxes and Panels
				if (c.Controls != null)
					foreach (Control subcontrol in c.Controls)
					{
						// The recursive call is made before the OR, so every child is visited even
						// after an earlier one has found an item.
						bool b = RecursiveHandleControls(HeaderItems, subcontrol);
						found = found || b;
					}
			}
			return found;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool bDisposing)
		{
			if (bDisposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(bDisposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FBDIMMDeviceDescription));
            this.grpDutDescription = new System.Windows.Forms.GroupBox();
            this.llRestrictions = new System.Windows.Forms.LinkLabel();
            this.optSignal = new TestStepLib.PersistentOptionSet();
            this.lblSignalToMeasure = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.optFixture = new TestStepLib.PersistentOptionSet();
            this.pcboOverallDeviceID = new TestStepLib.Objects.PersistentCfgCombo();
            this.lblDeviceID = new System.Windows.Forms.Label();
            this.pcboOverallDeviceDescription = new TestStepLib.Objects.PersistentCfgCombo();
            this.lblFixture = new System.Windows.Forms.Label();
            this.lblUserDescription = new System.Windows.Forms.Label();
            this.txtSigTestLocation = new TestStepLib.Objects.PersistentTextbox();
            this.txtSigTestTemplateLocation = new TestStepLib.Objects.PersistentTextbox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.grpDutControlPanel = new System.Windows.Forms.GroupBox();
            this.btnResetAmb = new System.Windows.Forms.Button();
            this.btnStartIbist = new System.Windows.Forms.Button();
            this.lblEnvironment = new System.Windows.Forms.Label();
            this.pchkEnableDutControl = new TestStepLib.Objects.PersistentCheckBox();
            this.btnRestartConsole = new System.Windows.Forms.Button();
            this.pchkKeepConsoleOnTop = new TestStepLib.Objects.PersistentCheckBox();
            this.pchkAutomateDutCommands = new TestStepLib.Objects.PersistentCheckBox();
            this.txtEnvironment = new TestStepLib.Objects.PersistentTextbox();
            this.btnEnvironment = new System.Windows.Forms.Button();
            this.grpClockSource = new System.Windows.Forms.GroupBox();
            this.optDataRate = new TestStepLib.PersistentOptionSet();
            this.pchkVerifySpeed = new TestStepLib.Objects.PersistentCheckBox();
            this.grpSigTest = new System.Windows.Forms.GroupBox();
            this.btnSelectSigTestTemplate = new System.Windows.Forms.Button();
            this.btnSelectSigTest = new System.Windows.Forms.Button();
            this.grpDutDescription.SuspendLayout();
            this.grpDutControlPanel.SuspendLayout();
            this.grpClockSource.SuspendLayout();
            this.grpSigTest.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpDutDescription
            // 
            this.grpDutDescription.Controls.Add(this.llRestrictions);
            this.grpDutDescription.Controls.Add(this.optSignal);
            this.grpDutDescription.Controls.Add(this.lblSignalToMeasure);
            this.grpDutDescription.Controls.Add(this.pictureBox1);
            this.grpDutDescription.Controls.Add(this.optFixture);
            this.grpDutDescription.Controls.Add(this.pcboOverallDeviceID);
            this.grpDutDescription.Controls.Add(this.lblDeviceID);
            this.grpDutDescription.Controls.Add(this.pcboOverallDeviceDescription);
            this.grpDutDescription.Controls.Add(this.lblFixture);
            this.grpDutDescription.Controls.Add(this.lblUserDescription);
            this.grpDutDescription.Location = new System.Drawing.Point(4, 20);
            this.grpDutDescription.Name = "grpDutDescription";
            this.grpDutDescription.Size = new System.Drawing.Size(492, 108);
            this.grpDutDescription.TabIndex = 0;
            this.grpDutDescription.TabStop = false;
            this.grpDutDescription.Text = "Device Under Test (DUT)";
            // 
            // llRestrictions
            // 
            this.llRestrictions.LinkColor = System.Drawing.Color.Red;
            this.llRestrictions.Location = new System.Drawing.Point(252, 44);
            this.llRestrictions.Name = "llRestrictions";
            this.llRestrictions.Size = new System.Drawing.Size(88, 16);
            this.llRestrictions.TabIndex = 3;
            this.llRestrictions.TabStop = true;
            this.llRestrictions.Text = "View restrictions";
            this.llRestrictions.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llRestrictions_LinkClicked);
            // 
            // lblSignalToMeasure
            // 
            this.lblSignalToMeasure.Location = new System.Drawing.Point(12, 44);
            this.lblSignalToMeasure.Name = "lblSignalToMeasure";
            this.lblSignalToMeasure.Size = new System.Drawing.Size(104, 16);
            this.lblSignalToMeasure.TabIndex = 7;
            this.lblSignalToMeasure.Text = "Signal To Measure:";
            // 
            // optSignal
            // 
            this.optSignal.Choices = new string[] {
        "Clock",
        "Data"};
            this.optSignal.ConfigVar = "SignalToMeasure";
            this.optSignal.ControlType = TestStepLib.PersistentOptionSet.eControlType.DropDownList;
            this.optSignal.DefaultChoiceIndex = 0;
            this.optSignal.EnumChoiceMap = null;
            this.optSignal.Location = new System.Drawing.Point(124, 42);
            this.optSignal.Name = "optSignal";
            this.optSignal.Orientation = TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
            this.optSignal.ReportFieldName = "";
            this.optSignal.Size = new System.Drawing.Size(116, 21);
            this.optSignal.TabIndex = 2;
            this.optSignal.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optSignal_ChoiceChanged);
            this.optSignal.RemoteLabel = this.lblSignalToMeasure.Text;
            this.optSignal.RemoteDescription = "Type of signal to test.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.Location = new System.Drawing.Point(402, 16);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(78, 51);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // lblFixture
            // 
            this.lblFixture.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFixture.Location = new System.Drawing.Point(12, 21);
            this.lblFixture.Name = "lblFixture";
            this.lblFixture.Size = new System.Drawing.Size(72, 13);
            this.lblFixture.TabIndex = 4;
            this.lblFixture.Text = "Fixture:";
            // 
            // optFixture
            // 
            this.optFixture.Choices = new string[] {
        "AMB",
        "DIMM",
        "Motherboard"};
            this.optFixture.ConfigVar = "Fixture";
            this.optFixture.ControlType = TestStepLib.PersistentOptionSet.eControlType.DropDownList;
            this.optFixture.DefaultChoiceIndex = 0;
            this.optFixture.EnumChoiceMap = null;
            this.optFixture.Location = new System.Drawing.Point(124, 17);
            this.optFixture.Name = "optFixture";
            this.optFixture.Orientation = TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
            this.optFixture.ReportFieldName = "";
            this.optFixture.Size = new System.Drawing.Size(212, 21);
            this.optFixture.TabIndex = 1;
            this.optFixture.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optFixture_ChoiceChanged);
            this.optFixture.RemoteLabel = this.lblFixture.Text;
            this.optFixture.RemoteDescription = "The type of fixture being used to test the DUT";
            // 
            // lblDeviceID
            // 
            this.lblDeviceID.Location = new System.Drawing.Point(12, 64);
            this.lblDeviceID.Name = "lblDeviceID";
            this.lblDeviceID.Size = new System.Drawing.Size(92, 12);
            this.lblDeviceID.TabIndex = 3;
            this.lblDeviceID.Text = "Device Identifier:";
            // 
            // pcboOverallDeviceID
            // 
            this.pcboOverallDeviceID.Choices = new string[0];
            this.pcboOverallDeviceID.DefaultChoiceIndex = -1;
            this.pcboOverallDeviceID.ItemHeight = 13;
            this.pcboOverallDeviceID.Location = new System.Drawing.Point(12, 80);
            this.pcboOverallDeviceID.Name = "pcboOverallDeviceID";
            this.pcboOverallDeviceID.ReportFieldName = "Device ID";
            this.pcboOverallDeviceID.Size = new System.Drawing.Size(236, 21);
            this.pcboOverallDeviceID.TabIndex = 4;
            this.pcboOverallDeviceID.Text = "(Select or Type)";
            this.pcboOverallDeviceID.RemoteLabel = this.lblDeviceID.Text;
            this.pcboOverallDeviceID.RemoteDescription = "Device identifier to include in the report.";
            // 
            // lblUserDescription
            // 
            this.lblUserDescription.Location = new System.Drawing.Point(252, 64);
            this.lblUserDescription.Name = "lblUserDescription";
            this.lblUserDescription.Size = new System.Drawing.Size(93, 12);
            this.lblUserDescription.TabIndex = 6;
            this.lblUserDescription.Text = "User Description:";
            // 
            // pcboOverallDeviceDescription
            // 
            this.pcboOverallDeviceDescription.Choices = new string[0];
            this.pcboOverallDeviceDescription.DefaultChoiceIndex = -1;
            this.pcboOverallDeviceDescription.ItemHeight = 13;
            this.pcboOverallDeviceDescription.Location = new System.Drawing.Point(252, 80);
            this.pcboOverallDeviceDescription.Name = "pcboOverallDeviceDescription";
            this.pcboOverallDeviceDescription.ReportFieldName = "User Description";
            this.pcboOverallDeviceDescription.Size = new System.Drawing.Size(236, 21);
            this.pcboOverallDeviceDescription.Sorted = true;
            this.pcboOverallDeviceDescription.TabIndex = 5;
            this.pcboOverallDeviceDescription.Text = "(Select or Type)";
            this.pcboOverallDeviceDescription.RemoteLabel = this.lblUserDescription.Text;
            this.pcboOverallDeviceDescription.RemoteDescription = "Device description to include in the report.";
            // 
            // txtSigTestLocation
            // 
            this.txtSigTestLocation.Location = new System.Drawing.Point(108, 16);
            this.txtSigTestLocation.Name = "txtSigTestLocation";
            this.txtSigTestLocation.ReportHeaderName = "SigTest.exe";
            this.txtSigTestLocation.Size = new System.Drawing.Size(300, 20);
            this.txtSigTestLocation.TabIndex = 16;
            this.txtSigTestLocation.Text = "";
            this.txtSigTestLocation.Leave += new System.EventHandler(this.txtSigTestLocation_Leave);
            this.txtSigTestLocation.RemoteLabel = "Sigtest.exe location";
            this.txtSigTestLocation.RemoteDescription = "The location in the scope\'s file system where sigtest.exe may be found.";
            // 
            // txtSigTestTemplateLocation
            // 
            this.txtSigTestTemplateLocation.Location = new System.Drawing.Point(108, 36);
            this.txtSigTestTemplateLocation.Name = "txtSigTestTemplateLocation";
            this.txtSigTestTemplateLocation.ReportHeaderName = "SigTest Template";
            this.txtSigTestTemplateLocation.Size = new System.Drawing.Size(300, 20);
            this.txtSigTestTemplateLocation.TabIndex = 18;
            this.txtSigTestTemplateLocation.Text = "";
            this.txtSigTestTemplateLocation.Leave += new System.EventHandler(this.txtSigTestTemplateLocation_Leave);
            this.txtSigTestTemplateLocation.RemoteLabel = "Sigtest template location";
            this.txtSigTestTemplateLocation.RemoteDescription = "The location in the scope\'s file system where sigtest templates may be found.";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(96, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "SSC template.dat:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 20);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(64, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Sigtest.exe:";
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(4, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(492, 23);
            this.label1.TabIndex = 3;
            this.label1.Text = "FBDIMM Test Environment";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(100, 70);
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // grpDutControlPanel
            // 
            this.grpDutControlPanel.Controls.Add(this.btnResetAmb);
            this.grpDutControlPanel.Controls.Add(this.btnStartIbist);
            this.grpDutControlPanel.Controls.Add(this.lblEnvironment);
            this.grpDutControlPanel.Controls.Add(this.pchkEnableDutControl);
            this.grpDutControlPanel.Controls.Add(this.btnRestartConsole);
            this.grpDutControlPanel.Controls.Add(this.pchkKeepConsoleOnTop);
            this.grpDutControlPanel.Controls.Add(this.pchkAutomateDutCommands);
            this.grpDutControlPanel.Controls.Add(this.txtEnvironment);
            this.grpDutControlPanel.Controls.Add(this.btnEnvironment);
            this.grpDutControlPanel.Location = new System.Drawing.Point(4, 176);
            this.grpDutControlPanel.Name = "grpDutControlPanel";
            this.grpDutControlPanel.Size = new System.Drawing.Size(492, 80);
            this.grpDutControlPanel.TabIndex = 2;
            this.grpDutControlPanel.TabStop = false;
            this.grpDutControlPanel.Text = "DUT Control";
            // 
            // btnResetAmb
            // 
            this.btnResetAmb.Location = new System.Drawing.Point(320, 44);
            this.btnResetAmb.Name = "btnResetAmb";
            this.btnResetAmb.Size = new System.Drawing.Size(75, 20);
            this.btnResetAmb.TabIndex = 13;
            this.btnResetAmb.Text = "Reset AMB";
            this.btnResetAmb.Click += new System.EventHandler(this.btnResetAmb_Click);
            // 
            // btnStartIbist
            // 
            this.btnStartIbist.Location = new System.Drawing.Point(412, 44);
            this.btnStartIbist.Name = "btnStartIbist";
            this.btnStartIbist.Size = new System.Drawing.Size(75, 20);
            this.btnStartIbist.TabIndex = 14;
            this.btnStartIbist.Text = "Start IBIST";
            this.btnStartIbist.Click += new System.EventHandler(this.btnStartIbist_Click);
            // 
            // lblEnvironment
            // 
            this.lblEnvironment.Location = new System.Drawing.Point(204, 16);
            this.lblEnvironment.Name = "lblEnvironment";
            this.lblEnvironment.Size = new System.Drawing.Size(92, 16);
            this.lblEnvironment.TabIndex = 11;
            this.lblEnvironment.Text = "Environment file:";
            // 
            // pchkEnableDutControl
            // 
            this.pchkEnableDutControl.ConfigVar = "pchkEnableDutControl";
            this.pchkEnableDutControl.Location = new System.Drawing.Point(12, 16);
            this.pchkEnableDutControl.Name = "pchkEnableDutControl";
            this.pchkEnableDutControl.ReportFieldName = "pchkEnableDutControl";
            this.pchkEnableDutControl.ShowInReport = false;
            this.pchkEnableDutControl.Size = new System.Drawing.Size(152, 16);
            this.pchkEnableDutControl.TabIndex = 8;
            this.pchkEnableDutControl.Text = "Control DUT From Scope";
            this.pchkEnableDutControl.CheckedChanged += new System.EventHandler(this.pchkEnableDutControl_CheckedChanged);
            this.pchkEnableDutControl.RemoteLabel = this.pchkEnableDutControl.Text;
            this.pchkEnableDutControl.RemoteDescription = "Tells the scope to launch the CTC DUT control panel.";
            // 
            // btnRestartConsole
            // 
            this.btnRestartConsole.Location = new System.Drawing.Point(204, 44);
            this.btnRestartConsole.Name = "btnRestartConsole";
            this.btnRestartConsole.Size = new System.Drawing.Size(96, 20);
            this.btnRestartConsole.TabIndex = 12;
            this.btnRestartConsole.Text = "Restart Console";
            this.btnRestartConsole.Click += new System.EventHandler(this.btnRestartConsole_Click);
            // 
            // pchkKeepConsoleOnTop
            // 
            this.pchkKeepConsoleOnTop.ConfigVar = "KeepConsoleOnTop";
            this.pchkKeepConsoleOnTop.Location = new System.Drawing.Point(12, 56);
            this.pchkKeepConsoleOnTop.Name = "pchkKeepConsoleOnTop";
            this.pchkKeepConsoleOnTop.ReportFieldName = "KeepConsoleOnTop";
            this.pchkKeepConsoleOnTop.ShowInReport = false;
            this.pchkKeepConsoleOnTop.Size = new System.Drawing.Size(136, 16);
            this.pchkKeepConsoleOnTop.TabIndex = 15;
            this.pchkKeepConsoleOnTop.Text = "Keep Console On Top";
            this.pchkKeepConsoleOnTop.CheckedChanged += new System.EventHandler(this.pchkKeepConsoleOnTop_CheckedChanged);
            this.pchkKeepConsoleOnTop.RemoteLabel = this.pchkKeepConsoleOnTop.Text;
            this.pchkKeepConsoleOnTop.RemoteDescription = "Tells the scope to keep the CTC console popped up at all times.";
            // 
            // pchkAutomateDutCommands
            // 
            this.pchkAutomateDutCommands.ConfigVar = "AutomateDutCommands";
            this.pchkAutomateDutCommands.Location = new System.Drawing.Point(12, 36);
            this.pchkAutomateDutCommands.Name = "pchkAutomateDutCommands";
            this.pchkAutomateDutCommands.ReportFieldName = "AutomateDutCommands";
            this.pchkAutomateDutCommands.ShowInReport = false;
            this.pchkAutomateDutCommands.Size = new System.Drawing.Size(180, 16);
            this.pchkAutomateDutCommands.TabIndex = 11;
            this.pchkAutomateDutCommands.Text = "Automate DUT Commands";
            this.pchkAutomateDutCommands.CheckedChanged += new System.EventHandler(this.pchkAutomateDutCommands_CheckedChanged);
            this.pchkAutomateDutCommands.RemoteLabel = this.pchkAutomateDutCommands.Text;
            this.pchkAutomateDutCommands.RemoteDescription = "Tells the scope to automatically send CTC commands when they are needed.";
            // 
            // txtEnvironment
            // 
            this.txtEnvironment.Location = new System.Drawing.Point(296, 14);
            this.txtEnvironment.Name = "txtEnvironment";
            this.txtEnvironment.ReportHeaderName = "Environment File";
            this.txtEnvironment.Size = new System.Drawing.Size(112, 20);
            this.txtEnvironment.TabIndex = 9;
            this.txtEnvironment.Text = "";
            this.txtEnvironment.Leave += new System.EventHandler(this.txtEnvironment_Leave);
            this.txtEnvironment.RemoteLabel = this.lblEnvironment.Text;
            this.txtEnvironment.RemoteDescription = "The name of the *_env.py file to load into the CTC console";
            // 
            // btnEnvironment
            // 
            this.btnEnvironment.Location = new System.Drawing.Point(413, 14);
            this.btnEnvironment.Name = "btnEnvironment";
            this.btnEnvironment.Size = new System.Drawing.Size(75, 20);
            this.btnEnvironment.TabIndex = 10;
            this.btnEnvironment.Text = "Select";
            this.btnEnvironment.Click += new System.EventHandler(this.btnEnvironment_Click);
            // 
            // grpClockSource
            // 
            this.grpClockSource.Controls.Add(this.optDataRate);
            this.grpClockSource.Controls.Add(this.pchkVerifySpeed);
            this.grpClockSource.Location = new System.Drawing.Point(4, 128);
            this.grpClockSource.Name = "grpClockSource";
            this.grpClockSource.Size = new System.Drawing.Size(492, 44);
            this.grpClockSource.TabIndex = 1;
            this.grpClockSource.TabStop = false;
            this.grpClockSource.Text = "Speed";
            // 
            // optDataRate
            // 
            this.optDataRate.Choices = new string[] {
        "133MHz (3.2Gb/s)",
        "167MHz (4.0Gb/s)",
        "200MHz (4.8Gb/s)"};
            this.optDataRate.ConfigVar = "Speed";
            this.optDataRate.ControlType = TestStepLib.PersistentOptionSet.eControlType.DropDownList;
            this.optDataRate.DefaultChoiceIndex = 0;
            this.optDataRate.EnumChoiceMap = null;
            this.optDataRate.Location = new System.Drawing.Point(92, 16);
            this.optDataRate.Name = "optDataRate";
            this.optDataRate.Orientation = TestStepLib.PersistentOptionSet.OrientationType.Horizontal;
            this.optDataRate.ReportFieldName = "";
            this.optDataRate.Size = new System.Drawing.Size(368, 21);
            this.optDataRate.TabIndex = 7;
            this.optDataRate.ChoiceChanged += new System.ComponentModel.CancelEventHandler(this.optDataRate_ChoiceChanged);
            this.optDataRate.RemoteLabel = "Speed";
            this.optDataRate.RemoteDescription = "The clock(data) rate the DUT will be operated in";
            // 
            // pchkVerifySpeed
            // 
            this.pchkVerifySpeed.ConfigVar = "pchkVerifySpeed";
            this.pchkVerifySpeed.Location = new System.Drawing.Point(12, 18);
            this.pchkVerifySpeed.Name = "pchkVerifySpeed";
            this.pchkVerifySpeed.ReportFieldName = "pchkVerifySpeed";
            this.pchkVerifySpeed.ShowInReport = false;
            this.pchkVerifySpeed.Size = new System.Drawing.Size(52, 16);
            this.pchkVerifySpeed.TabIndex = 6;
            this.pchkVerifySpeed.Text = "Verify";
            this.pchkVerifySpeed.CheckedChanged += new System.EventHandler(this.pchkVerifySpeed_CheckedChanged);
            this.pchkVerifySpeed.RemoteLabel = "Verify Speed";
            this.pchkVerifySpeed.RemoteDescription = "Tells the application to warn if the measured speed does not seem to correlate to" +
                " the specified speed.";
            // 
            // grpSigTest
            // 
            this.grpSigTest.Controls.Add(this.btnSelectSigTestTemplate);
            this.grpSigTest.Controls.Add(this.btnSelectSigTest);
            this.grpSigTest.Controls.Add(this.txtSigTestLocation);
            this.grpSigTest.Controls.Add(this.txtSigTestTemplateLocation);
            this.grpSigTest.Controls.Add(this.label3);
            this.grpSigTest.Controls.Add(this.label2);
            this.grpSigTest.Location = new System.Drawing.Point(4, 256);
            this.grpSigTest.Name = "grpSigTest";
            this.grpSigTest.Size = new System.Drawing.Size(492, 60);
            this.grpSigTest.TabIndex = 4;
            this.grpSigTest.TabStop = false;
            this.grpSigTest.Text = "SigTest File Locations (For SSC-On Testing)";
            // 
            // btnSelectSigTestTemplate
            // 
            this.btnSelectSigTestTemplate.Location = new System.Drawing.Point(413, 36);
            this.btnSelectSigTestTemplate.Name = "btnSelectSigTestTemplate";
            this.btnSelectSigTestTemplate.Size = new System.Drawing.Size(75, 20);
            this.btnSelectSigTestTemplate.TabIndex = 19;
            this.btnSelectSigTestTemplate.Text = "Select";
            this.btnSelectSigTestTemplate.Click += new System.EventHandler(this.btnSelectSigTestTemplate_Click);
            // 
            // btnSelectSigTest
            // 
            this.btnSelectSigTest.Location = new System.Drawing.Point(413, 16);
            this.btnSelectSigTest.Name = "btnSelectSigTest";
            this.btnSelectSigTest.Size = new System.Drawing.Size(75, 20);
            this.btnSelectSigTest.TabIndex = 17;
            this.btnSelectSigTest.Text = "Select";
            this.btnSelectSigTest.Click += new System.EventHandler(this.btnSelectSigTest_Click);
            // 
            // FBDIMMDeviceDescription
            // 
            this.AutoScroll = true;
            this.AutoScrollMinSize = new System.Drawing.Size(430, 200);
            this.Controls.Add(this.grpSigTest);
            this.Controls.Add(this.grpDutDescription);
            this.Controls.Add(this.grpClockSource);
            this.Controls.Add(this.grpDutControlPanel);
            this.Controls.Add(this.label1);
            this.DockPadding.All = 4;
            this.Name = "FBDIMMDeviceDescription";
            this.Size = new System.Drawing.Size(500, 320);
            this.Load += new System.EventHandler(this.FBDIMMDeviceDescription_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FBDIMMDeviceDescription_Paint);
            this.grpDutDescription.ResumeLayout(false);
            this.grpDutControlPanel.ResumeLayout(false);
            this.grpClockSource.ResumeLayout(false);
            this.grpSigTest.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion


        /// <summary>
        /// Each Update* call applies the filter only if its control differs from the model; the
        /// unconditional call below then always raises a filter for the current defaults without
        /// requiring a reset.
        /// </summary>
        private void FBDIMMDeviceDescription_Load(object sender, System.EventArgs e)
        {
            UpdateFixture();
            UpdateSignal();
            UpdateDataRate();

            // The initial configuration of the application will be to do "all tests" for the
            // default settings. So, we should make sure the UI reflects that.
            ApplyTestFilter(new CancelEventArgs(), false, false);

        }

        /// <summary>
        /// Copies the three option choices into the models. mGetSpeedFromControls throws
        /// InvalidEnumArgumentException if the speed text matches none of the current choices.
        /// </summary>
        private void mSynchModelToControls()
        {
            DutModel.I().Fixture = mGetFixtureFromControls();
            DutModel.I().Signal = mGetSignalFromControls();
            AppModel.I().Speed = mGetSpeedFromControls();
        }

        /// <summary>
        /// Get the fixture type from the control.
        /// </summary>
        /// <returns></returns>
        private FBDType.EFixture mGetFixtureFromControls()
        {
            // Upper-casing maps the choice text onto the parser's spelling, e.g. "Motherboard" to
            // "MOTHERBOARD".
            string strFixture = optFixture.GetValueString().ToUpper();
            return FBDType.ToEFixture(strFixture);
        }

        private void optFixture_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
        {
            UpdateFixture(e);
        }

        /// <summary>
        /// Update the member varliable of the selected fixture and, if the fixture changed,
        /// update the execution filter.
        /// </summary>
        private void UpdateFixture()
        {
            CancelEventArgs e = new CancelEventArgs();
            UpdateFixture(e);
        }

        /// <summary>
        /// A fixture change applies the filter with ResetRequired true, unlike signal and speed
        /// changes. The cancel result is written into e, the event args raised by the option
        /// control, and the lane connection is reset on every call, changed or not.
        /// </summary>
        private void UpdateFixture(System.ComponentModel.CancelEventArgs e)
        {
            FBDType.EFixture selectedFixture = mGetFixtureFromControls();
            if (DutModel.I().Fixture != selectedFixture)
            {
                ApplyTestFilter(e, true, false);
            }
            ResetConnectionStatus();
        }

        private void optSignal_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
        {
            UpdateSignal(e);
        }

        /// <summary>
        /// Update the member varliable of the selected signal and, if the signal changed,
        /// update the execution filter.
        /// </summary>
        private void UpdateSignal()
        {
            CancelEventArgs e = new CancelEventArgs();
            UpdateSignal(e);
        }

        /// <summary>
        /// Create the signal from the control.
        /// </summary>
        /// <returns></returns>
        private FBDType.ESignal mGetSignalFromControls()
        {
            // "Clock" is not parsed directly but resolved by fixture: Motherboard gives the
            // reference-clock signal, AMB and DIMM give the clean-clock signal. Any other text,
            // such as "Data", goes to ToESignal unchanged.
            string strSignal = optSignal.GetValueString().ToUpper();
            FBDType.ESignal signal;
            if (strSignal == FBDType.STR_CLOCK.ToUpper())
            {
                FBDType.EFixture fix = mGetFixtureFromControls();

                if (fix == FBDType.EFixture.MOTHERBOARD)
                {
                    signal = FBDType.ToESignal(FBDType.STR_REF_CLOCK.ToUpper());	// This is mode 1, which is Already Differential NRZ. We called it "ref" in the old filenames.
                }
                else
                {
                    signal = FBDType.ToESignal(FBDType.STR_CLEAN_CLOCK.ToUpper());	// We called it "clean" in the old filenames.
                }
            }
            else
            {
                signal = FBDType.ToESignal(strSignal);
            }
            return signal;
        }

        /// <summary>
        /// SetSpeedText reads the model signal, which ApplyTestFilter has just synced unless the
        /// change was cancelled; a cancelled change keeps the labels of the previous signal.
        /// </summary>
        private void UpdateSignal(System.ComponentModel.CancelEventArgs e)
        {
            FBDType.ESignal selectedSignal = mGetSignalFromControls();
            if (DutModel.I().Signal != selectedSignal)
            {
                ApplyTestFilter(e, false, false);
            }

            SetSpeedText();
            ResetConnectionStatus();
        }

        /// <summary>
        /// Relabels the speed choices for the signal type, then reselects by AppModel.Speed index:
        /// Gbs_4_0 with a DATA signal selects "4.0Gb/s", and with a clock signal selects "167MHz".
        /// UNKNOWN and ENUM_SIZE leave the selection alone; any other value throws.
        /// </summary>
        private void SetSpeedText()
        {
            if (DutModel.I().Signal == FBDType.ESignal.DATA)
            {
                optDataRate.Choices = new string[] { "3.2Gb/s", "4.0Gb/s", "4.8Gb/s" };
            }
            else
            {
                optDataRate.Choices = new string[] { "133MHz", "167MHz", "200MHz" };
            }

            switch (AppModel.I().Speed)
            {
                case FBDType.ESpeed.UNKNOWN:
                    break;
                case FBDType.ESpeed.Gbs_3_2:
                    optDataRate.SelectValue(optDataRate.Choices[0]);
                    break;
                case FBDType.ESpeed.Gbs_4_0:
                    optDataRate.SelectValue(optDataRate.Choices[1]);
                    break;
                case FBDType.ESpeed.Gbs_4_8:
                    optDataRate.SelectValue(optDataRate.Choices[2]);
                    break;
                case FBDType.ESpeed.ENUM_SIZE:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void optDataRate_ChoiceChanged(object sender, System.ComponentModel.CancelEventArgs e)
        {
            UpdateDataRate(e);
        }

        /// <summary>
        /// Update the member varliable of the selected speed and, if the speed changed,
        /// update the execution filter.
        /// </summary>
        private void UpdateDataRate()
        {
            CancelEventArgs e = new CancelEventArgs();
            UpdateDataRate(e);
        }

        /// <summary>
        /// Matches by position against whatever Choices currently holds, so it works with both the
        /// Gb/s and the MHz labels: the second entry always means Gbs_4_0.
        /// </summary>
        private FBDType.ESpeed mGetSpeedFromControls()
        {
            string strSpeed = optDataRate.GetValueString();
            FBDType.ESpeed eSpeed;
            if (strSpeed.Equals(optDataRate.Choices[0]))
                eSpeed = FBDType.ESpeed.Gbs_3_2;
            else if (strSpeed.Equals(optDataRate.Choices[1]))
                eSpeed = FBDType.ESpeed.Gbs_4_0;
            else if (strSpeed.Equals(optDataRate.Choices[2]))
                eSpeed = FBDType.ESpeed.Gbs_4_8;
            else
                throw new System.ComponentModel.InvalidEnumArgumentException("Speed", 0, typeof(FBDType.ESpeed));
            return eSpeed;
        }


        /// <summary>
        /// An unmatched speed text is reported to the user and ends the update with no filter
        /// change and no model sync.
        /// </summary>
        private void UpdateDataRate(System.ComponentModel.CancelEventArgs e)
        {
            FBDType.ESpeed selectedSpeed;
            try
            {
                selectedSpeed = mGetSpeedFromControls();

            }
            catch (System.ComponentModel.InvalidEnumArgumentException)
            {
                AgtAppUtilClass.UserMsg.Tell("UpdateDataRate: Invalid data rate requested.", AgtAppUtilClass.UserMsg.EMsgType.Error);
                return;
            }

            if (AppModel.I().Speed != selectedSpeed)
            {
                ApplyTestFilter(e, false, false);
            }
        }

        /// <summary>
        /// The raised filter is built from the controls before the models are synced. When it is
        /// not cancelled and not a file restore, the models take the control values; the UI refresh
        /// runs in every case, cancelled or not.
        /// </summary>
        private void ApplyTestFilter(System.ComponentModel.CancelEventArgs e, bool ResetRequired, bool RestoringFromFile)
        {
            e.Cancel = RaiseTestFilterChanged(MakeTestFilter(), true, ResetRequired); // UI-invoked, must reset.
            if (!e.Cancel && !RestoringFromFile)
            {
                // We don't need this at file restore time, because the model already tells the truth -
                // and if we sync it here, it will come out wrong because we're in "eatcontrol" mode
                mSynchModelToControls();
            }
            mUpdateUI();
        }

        /// <summary>
        /// Create a test filter with the tests associated with the fixture selection
        /// </summary>
        /// <returns></returns>
        private TestFilter MakeTestFilter()
        {
            // Each fixture, signal and speed case below replaces this default, so it survives only
            // for a fixture other than AMB, DIMM or Motherboard, or a speed outside the three
            // rates.
            int[] TestIDs = { 1 }; // Default, which is a safety exclude: test 1 does nothing, simply sends welcome messages.

            // Get the current selection from the controls
            FBDType.ESignal selectedSignal = mGetSignalFromControls();
            FBDType.EFixture selectedFixture = mGetFixtureFromControls();
            // mGetSpeedFromControls can throw here; the exception is not caught in this method and
            // reaches whoever asked for the filter.
            FBDType.ESpeed selectedSpeed = mGetSpeedFromControls();
            // Besides choosing the IDs, this sets the fixture picture as a side effect. AMB and
            // DIMM share the same test lists and differ only in the image.
            if (selectedFixture == FBDType.EFixture.AMB || selectedFixture == FBDType.EFixture.DIMM)
            {
                if (selectedFixture == FBDType.EFixture.AMB)
                {
                    this.pictureBox1.Image = this.imageList1.Images[AMBPictureIndex];
                }
                else
                {
                    this.pictureBox1.Image = this.imageList1.Images[DIMMPictureIndex];
                }
                // Only DATA picks the data lists; every other signal value, whether clean or
                // reference clock, falls to the clock lists.
                if (selectedSignal == FBDType.ESignal.DATA)
                {
                    switch (selectedSpeed)
                    {
                        case FBDType.ESpeed.Gbs_3_2:
                            TestIDs = AmbDimmData3_2TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_0:
                            TestIDs = AmbDimmData4_0TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_8:
                            TestIDs = AmbDimmData4_8TestIDs;
                            break;
                    }
                }
                else // Clean clock
                {
                    switch (selectedSpeed)
                    {
                        case FBDType.ESpeed.Gbs_3_2:
                            TestIDs = AmbDimmClock133TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_0:
                            TestIDs = AmbDimmClock167TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_8:
                            TestIDs = AmbDimmClock200TestIDs;
                            break;
                    }
                }
            }
            else if (selectedFixture == FBDType.EFixture.MOTHERBOARD)
            {
                this.pictureBox1.Image = this.imageList1.Images[MotherboardPictureIndex];
                if (selectedSignal == FBDType.ESignal.DATA)
                {
                    switch (selectedSpeed)
                    {
                        case FBDType.ESpeed.Gbs_3_2:
                            TestIDs = MotherboardData3_2TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_0:
                            TestIDs = MotherboardData4_0TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_8:
                            TestIDs = MotherboardData4_8TestIDs;
                            break;
                    }
                }
                else // Reference clock
                {
                    switch (selectedSpeed)
                    {
                        case FBDType.ESpeed.Gbs_3_2:
                            TestIDs = MotherboardClock133TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_0:
                            TestIDs = MotherboardClock167TestIDs;
                            break;
                        case FBDType.ESpeed.Gbs_4_8:
                            TestIDs = MotherboardClock200TestIDs;
                            break;
                    }
                }
            }

            // Example name: "Device=AMB, Signal=DATA, Speed=" followed by FBDType.ToString's text
            // for the speed under that signal.
            string strFilterName = "Device=" + selectedFixture + ", Signal=" + selectedSignal + ", Speed=" + FBDType.ToString(selectedSpeed, selectedSignal);
            return new TestFilter(TestIDs, strFilterName);
        }

        /// <summary>
        /// The startup filter is built from the current control state, the same way as a UI-driven
        /// change.
        /// </summary>
        protected override TestFilter mOnNeedStartupFilter()
        {
            return MakeTestFilter();
        }

        private void FBDIMMDeviceDescription_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            // Runs on every repaint; the mbUpdating guard keeps the checkbox assignments inside
            // mUpdateUI from recursing.
            mUpdateUI();
        }


        // Update the DUT model:
        private void UpdateModel()
        {
            // The control values are captured before the sync call, so the models receive the
            // values the controls held on entry.
            bool bVerifySpeed = pchkVerifySpeed.Checked;
            bool bDutControlEnabled = pchkEnableDutControl.Checked;
            bool bAutomateDutCommands = pchkAutomateDutCommands.Checked;
            bool bKeepConsoleOnTop = pchkKeepConsoleOnTop.Checked;
            string strEnvironment = txtEnvironment.Text;

            mSynchModelToControls();

            AppModel.I().VerifySpeed = bVerifySpeed;
            DutModel.I().DutControlEnabled = bDutControlEnabled;
            DutModel.I().AutomateDutControl = bAutomateDutCommands;
            DutModel.I().KeepConsoleOnTop = bKeepConsoleOnTop;
            DutModel.I().Environment = strEnvironment;
        }

        protected override void ProjectLoaded()
        {
            // mUpdateUI is skipped while LoadingProject is set, so this call applies the loaded
            // state once loading is done.
            mUpdateUI();
        }

        // Update the state of the UI as needed:
        private void mUpdateUI()
        {
            // Both early returns leave the controls as they were.
            if (LoadingProject) return; // No thanks, we will take care of that in a minute.
            if (mbUpdating) return;
            mbUpdating = true;

            // From here on the page is driven by the models. CTC controls are enabled only when
            // the DUT supports CTC and DUT control is on, and the dependent checkboxes show
            // checked only while DUT control is on.
            llRestrictions.Visible = !AppModel.I().DeepMemory;
            pchkVerifySpeed.Checked = AppModel.I().VerifySpeed;

            // Anything that works with CTC needs DutSupportsCtc, so these all need
            // to be heeded here. Actually, that means dutControlEnabled is redundant...
            grpDutControlPanel.Enabled = DutModel.I().DutSupportsCtc;
            pchkEnableDutControl.Enabled = DutModel.I().DutSupportsCtc;
            pchkEnableDutControl.Checked = DutModel.I().DutControlEnabled;
            pchkAutomateDutCommands.Enabled = DutModel.I().DutSupportsCtc && DutModel.I().DutControlEnabled;
            pchkKeepConsoleOnTop.Enabled = DutModel.I().DutSupportsCtc && DutModel.I().DutControlEnabled;
            // Forcing these to false raises their CheckedChanged handlers, which store false in
            // the model; the guard stops only the nested mUpdateUI call, not that write.
            pchkAutomateDutCommands.Checked = DutModel.I().DutControlEnabled && DutModel.I().AutomateDutControl;
            pchkKeepConsoleOnTop.Checked = DutModel.I().DutControlEnabled && DutModel.I().KeepConsoleOnTop;

            btnRestartConsole.Enabled = DutModel.I().DutSupportsCtc && DutModel.I().DutControlEnabled;
            btnStartIbist.Enabled = DutModel.I().DutSupportsCtc && DutModel.I().DutControlEnabled;
            btnResetAmb.Enabled = DutModel.I().DutSupportsCtc && DutModel.I().DutControlEnabled;
            lblEnvironment.Enabled = DutModel.I().DutControlEnabled;
            txtEnvironment.Enabled = DutModel.I().DutControlEnabled;
            // The environment text is reloaded from the model only while enabled, so a disabled
            // box keeps its last shown text.
            if (txtEnvironment.Enabled)
                txtEnvironment.Text = DutModel.I().Environment;
            btnEnvironment.Enabled = DutModel.I().DutControlEnabled;

            // The SigTest paths apply only to a DUT without CTC measuring data; the comparison
            // with "Data" is exact and case-sensitive.
            grpSigTest.Enabled = !DutModel.I().DutSupportsCtc && optSignal.GetValueString() == "Data";

            mbUpdating = false;
        }

        private void llRestrictions_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AgtAppUtilClass.UserMsg.Tell("Jitter tests are not available because they require acquisitions larger " +
                "than the maximum available in this scope's current configuration." +
                "\n\nConsult the data sheet for information on purchasing the required memory option for this instrument.", AgtAppUtilClass.UserMsg.EMsgType.Warning);
        }

        private void pchkVerifySpeed_CheckedChanged(object sender, System.EventArgs e)
        {
            // Each checkbox handler writes its value to the model and then refreshes, because
            // other controls' enabled state depends on these values.
            AppModel.I().VerifySpeed = pchkVerifySpeed.Checked;
            mUpdateUI();
        }
        private void pchkEnableDutControl_CheckedChanged(object sender, System.EventArgs e)
        {
            DutModel.I().DutControlEnabled = pchkEnableDutControl.Checked;
            mUpdateUI();
        }
        private void pchkAutomateDutCommands_CheckedChanged(object sender, System.EventArgs e)
        {
            DutModel.I().AutomateDutControl = pchkAutomateDutCommands.Checked;
            mUpdateUI();
        }
        private void pchkKeepConsoleOnTop_CheckedChanged(object sender, System.EventArgs e)
        {
            DutModel.I().KeepConsoleOnTop = pchkKeepConsoleOnTop.Checked;
            mUpdateUI();
        }
        private void btnRestartConsole_Click(object sender, System.EventArgs e)
        {
            // The UI is refreshed after the restart so the controls follow any model state the
            // restart changed.
            DutModel.I().RestartConsole();
            mUpdateUI();
        }
        private void txtEnvironment_Leave(object sender, System.EventArgs e)
        {
            SetEnvironment();
        }
        private void btnEnvironment_Click(object sender, System.EventArgs e)
        {
            // Only the file name is kept, not its directory: picking C:\dir\board_env.py stores
            // "board_env.py". SetEnvironment runs even when the dialog is cancelled, storing the
            // current text again.
            System.Windows.Forms.OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.Filter = "CTC Environment Files (*_env.py)|*_env.py";
            ofd.InitialDirectory = FBDType.AppCtcRoot;
            ofd.Title = "Select CTC Environment File";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // Get the filename out and put it in the location text box.
                txtEnvironment.Text = System.IO.Path.GetFileName(ofd.FileName);
            }
            SetEnvironment();
        }

        private void SetEnvironment()
        {
            // Runs on leaving the box and after the picker, so typed text reaches the model
            // without pressing Select.
            DutModel.I().Environment = txtEnvironment.Text;
        }

        private void txtSigTestLocation_Leave(object sender, System.EventArgs e)
        {
            SetSigTestLocation();
        }
        private void btnSelectSigTest_Click(object sender, System.EventArgs e)
        {
            // Unlike the environment picker, the full path is stored. The config value is written
            // again even when the dialog is cancelled.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.Filter = "Executables (*.exe)|*.exe";
            ofd.InitialDirectory = "c:\\Program Files\\";
            ofd.Title = "Locate SigTest.exe";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // Get the filename out and put it in the location text box.
                txtSigTestLocation.Text = ofd.FileName;
            }
            SetSigTestLocation();
        }
        private void SetSigTestLocation()
        {
            // Stored under the "SigTest" key; the text is written as entered, with no check that
            // the file exists.
            FBDUtils.SetConfigVal("SigTest", txtSigTestLocation.Text);
        }

        private void txtSigTestTemplateLocation_Leave(object sender, System.EventArgs e)
        {
            SetSigTestTemplateLocation();
        }
        private void btnSelectSigTestTemplate_Click(object sender, System.EventArgs e)
        {
            // Same flow as the SigTest picker: full path kept, config rewritten even on cancel.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.Filter = "SigTest Templates (*.dat)|*.dat";
            ofd.InitialDirectory = "c:\\Program Files\\";
            ofd.Title = "Locate SigTest SSC Template";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // Get the filename out and put it in the location text box.
                txtSigTestTemplateLocation.Text = ofd.FileName;
            }
            SetSigTestTemplateLocation();
        }
        private void SetSigTestTemplateLocation()
        {
            // Stored under the "SigTestTemplate" key, again written as entered.
            FBDUtils.SetConfigVal("SigTestTemplate", txtSigTestTemplateLocation.Text);
        }

        /// <summary>
        /// Called after every fixture or signal update, whether or not the value changed.
        /// </summary>
        private void ResetConnectionStatus()
        {
            // The lane probe config is dependant on the two settings of this page, so
            // we should notify it that everything is changed.
            UserConfigs.GetInstance().GetConfig("Lane").OnResetConnection();
        }

        private void btnStartIbist_Click(object sender, System.EventArgs e)
        {
            try
            {
                // PreRun runs first, then IBIST starts with a freshly built default parameter
                // object; an exception from either is shown to the user instead of propagating.
                DutModel.I().PreRun();
                FBDType.AcqParmsDut parms = new FBDType.AcqParmsDut();
                DutModel.I().StartIbist(parms);
            }
            catch (Exception ex)
            {
                AgtAppUtilClass.UserMsg.Tell("IBIST was not started: " + ex.Message, AgtAppUtilClass.UserMsg.EMsgType.Error);
            }
        }
        private void btnResetAmb_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Reset consists of the PreRun call alone; failures are reported the same way as
                // for IBIST.
                DutModel.I().PreRun();
                // No need for knowing what signal/speed you are dealing with.
            }
            catch (Exception ex)
            {
                AgtAppUtilClass.UserMsg.Tell("The AMB was not reset: " + ex.Message, AgtAppUtilClass.UserMsg.EMsgType.Error);
            }
        }

    }
}
