// Stand-in for the oscilloscope and its SICL link (AgtAppUtilClass.Sicl, AgilentATE.Framework.FW.IO):
// answers queries from a response file and writes every command and answer to a transcript,
// the stand-in's "screen". See README.md for the response file format.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace AgtAppUtilClass
{
	public class Sicl
	{
		private Hashtable m_Answers = new Hashtable();		// query key -> string[] answers
		private Hashtable m_AnswerIndex = new Hashtable();	// query key -> index of the next answer
		private Hashtable m_SetValues = new Hashtable();	// command header -> arguments last set
		private string m_strTranscript;
		private long m_nTimeout = 10000;

		public Sicl(string strResponseFile, string strTranscriptFile)
		{
			m_strTranscript = strTranscriptFile;
			if (strResponseFile == null) return;

			foreach (string strLine in File.ReadAllLines(strResponseFile))
			{
				string strEntry = strLine.Trim();
				int nEquals = strEntry.IndexOf('=');
				if (strEntry == "" || strEntry.StartsWith("#") || nEquals < 0) continue;

				string[] astrAnswers = strEntry.Substring(nEquals + 1).Split('|');
				for (int i = 0; i < astrAnswers.Length; i++)
					astrAnswers[i] = astrAnswers[i].Trim();
				m_Answers[Key(strEntry.Substring(0, nEquals))] = astrAnswers;
			}
		}

		public long Timeout
		{
			get { return m_nTimeout; }
			set { m_nTimeout = value; }
		}

		// Infiniium firmware generation; this stand-in behaves as a current (version 1) frame.
		public int FrameVersion
		{
			get { return 1; }
		}

		public void Output(string strCommands)
		{
			Log("> " + strCommands);
			foreach (string strCommand in strCommands.Split(';'))
			{
				string strHeader, strArguments;
				Split(strCommand, out strHeader, out strArguments);
				m_SetValues[strHeader] = strArguments;
				if (strHeader == "DISK:STOR")
					StoreWaveform(strCommand);
			}
		}

		// Sends a command; the stand-in has no error queue to check afterwards.
		public void CheckOutput(string strCommand)
		{
			Output(strCommand);
		}

		public string Query(string strQuery)
		{
			Log("> " + strQuery);
			string strAnswer = Answer(strQuery);
			Log("< " + strAnswer);
			return strAnswer;
		}

		public double QueryDouble(string strQuery)
		{
			return double.Parse(Query(strQuery), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public bool QueryBool(string strQuery)
		{
			string strAnswer = Query(strQuery).ToUpperInvariant();
			double nValue;
			if (double.TryParse(strAnswer, NumberStyles.Float, CultureInfo.InvariantCulture, out nValue))
				return nValue != 0;
			return strAnswer == "ON" || strAnswer == "TRUE";
		}

		public void ClearErrorQueue()
		{
			Output("*CLS");
		}

		public void DeviceClear()
		{
			Log("(device clear)");
		}

		private string Answer(string strQuery)
		{
			string strHeader, strArguments;
			Split(strQuery, out strHeader, out strArguments);

			lock (m_Answers)
			{
				string strKey = strHeader + " " + strArguments;
				if (!m_Answers.Contains(strKey))
					strKey = strHeader + " ";	// an entry without arguments answers for any arguments
				if (m_Answers.Contains(strKey))
				{
					string[] astrAnswers = (string[]) m_Answers[strKey];
					int nIndex = m_AnswerIndex.Contains(strKey) ? (int) m_AnswerIndex[strKey] : 0;
					m_AnswerIndex[strKey] = nIndex + 1;
					return astrAnswers[Math.Min(nIndex, astrAnswers.Length - 1)];
				}
			}

			if (strHeader == "*OPC?") return "1";

			string strSetHeader = strHeader.TrimEnd('?');
			if (m_SetValues.Contains(strSetHeader)) return (string) m_SetValues[strSetHeader];

			Log("! timeout: no answer to " + strQuery);
			throw new TimeoutException("Scope timeout: no answer to " + strQuery.Trim());
		}

		// The background save of ":DISK:STORe SRC,'FILE',TEXT,CSV": time,value lines of the samples
		// of the ":WAVeform:DATA?" entry, timed by the sample rate set with ":ACQuire:SRATe".
		private void StoreWaveform(string strCommand)
		{
			string[] astrParts = strCommand.Split('\'');
			if (astrParts.Length < 3) return;
			string strFile = astrParts[1];
			double nSampleRate = double.Parse((string) m_SetValues["ACQ:SRAT"], NumberStyles.Float, CultureInfo.InvariantCulture);
			string[] astrSamples = Answer(":WAVeform:DATA?").Split(',');

			Thread saver = new Thread(delegate ()
			{
				Thread.Sleep(1500);
				try
				{
					StringBuilder text = new StringBuilder();
					for (int i = 0; i < astrSamples.Length; i++)
						text.Append((i / nSampleRate).ToString("R", CultureInfo.InvariantCulture) + "," + astrSamples[i].Trim() + "\n");
					File.WriteAllText(strFile + ".part", text.ToString());
					File.Delete(strFile);
					File.Move(strFile + ".part", strFile);
					Log("(stored " + astrSamples.Length + " samples in " + strFile + ")");
				}
				catch (Exception e)
				{
					Log("! store failed: " + e.Message);
				}
			});
			saver.IsBackground = true;
			saver.Start();
		}

		private void Log(string strLine)
		{
			if (m_strTranscript == null) return;
			lock (this)
				File.AppendAllText(m_strTranscript, strLine + Environment.NewLine);
		}

		private static string Key(string strMessage)
		{
			string strHeader, strArguments;
			Split(strMessage, out strHeader, out strArguments);
			return strHeader + " " + strArguments;
		}

		// Header in SCPI short form, upper case; arguments upper case without blanks around commas.
		private static void Split(string strMessage, out string strHeader, out string strArguments)
		{
			string strText = strMessage.Trim();
			int nBlank = strText.IndexOfAny(new char[] { ' ', '\t' });
			string strLongHeader = nBlank < 0 ? strText : strText.Substring(0, nBlank);
			strArguments = nBlank < 0 ? "" : strText.Substring(nBlank + 1).Trim().ToUpperInvariant();

			string[] astrArguments = strArguments.Split(',');
			for (int i = 0; i < astrArguments.Length; i++)
				astrArguments[i] = astrArguments[i].Trim();
			strArguments = string.Join(",", astrArguments);

			bool bQuery = strLongHeader.EndsWith("?");
			string[] astrKeywords = strLongHeader.TrimEnd('?').TrimStart(':').Split(':');
			for (int i = 0; i < astrKeywords.Length; i++)
				astrKeywords[i] = ShortForm(astrKeywords[i]);
			strHeader = string.Join(":", astrKeywords) + (bQuery ? "?" : "");
		}

		// First four letters, three when the fourth is a vowel; trailing digits kept.
		private static string ShortForm(string strKeyword)
		{
			string strWord = strKeyword.ToUpperInvariant();
			int nLetters = strWord.Length;
			while (nLetters > 0 && char.IsDigit(strWord[nLetters - 1]))
				nLetters--;
			string strLetters = strWord.Substring(0, nLetters);
			if (strLetters.Length > 4)
				strLetters = strLetters.Substring(0, "AEIOU".IndexOf(strLetters[3]) >= 0 ? 3 : 4);
			return strLetters + strWord.Substring(nLetters);
		}
	}
}

namespace AgilentATE.Framework.FW
{
	// The host's instrument connections; the app talks to the scope through IO.Scope.
	public class IO
	{
		public static AgtAppUtilClass.Sicl Scope;
	}
}
