// Stand-in for Intel's SigTest.exe, as the app starts it for the SSC On test:
//   SigTest.exe /s "SIGNAL.csv" /si SAMPLE_PERIOD_PS /t "TEMPLATE" /ts
// Reads the time,value samples, judges their peak-to-peak swing against the template's
// MinSwing=/MaxSwing= lines (volts), and writes SIGNAL.html with the verdict and the unit interval
// it finds between zero crossings (+Inf with fewer than two), plus blank SIGNALEye.png and
// SIGNALTransitionEye.png pictures.
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace SigTest
{
	public class Program
	{
		public static int Main(string[] astrArgs)
		{
			string strSignal = null, strTemplate = null;
			double nPeriodPs = 0;
			for (int i = 0; i + 1 < astrArgs.Length; i++)
			{
				if (astrArgs[i] == "/s") strSignal = astrArgs[i + 1];
				else if (astrArgs[i] == "/si") nPeriodPs = double.Parse(astrArgs[i + 1], CultureInfo.InvariantCulture);
				else if (astrArgs[i] == "/t") strTemplate = astrArgs[i + 1];
			}

			Hashtable limits = new Hashtable();
			foreach (string strLine in File.ReadAllLines(strTemplate))
			{
				string[] astrParts = strLine.Split('=');
				if (astrParts.Length == 2) limits[astrParts[0].Trim()] = double.Parse(astrParts[1], CultureInfo.InvariantCulture);
			}

			double nMin = double.MaxValue, nMax = double.MinValue, nPrevious = 0;
			int nSample = 0, nFirstCrossing = -1, nLastCrossing = -1, nCrossings = 0;
			foreach (string strLine in File.ReadAllLines(strSignal))
			{
				string[] astrParts = strLine.Split(',');
				if (astrParts.Length < 2) continue;
				double nValue = double.Parse(astrParts[1], CultureInfo.InvariantCulture);
				nMin = Math.Min(nMin, nValue);
				nMax = Math.Max(nMax, nValue);
				if (nSample > 0 && (nPrevious < 0) != (nValue < 0))
				{
					if (nFirstCrossing < 0) nFirstCrossing = nSample;
					nLastCrossing = nSample;
					nCrossings++;
				}
				nPrevious = nValue;
				nSample++;
			}

			double nSwing = nMax - nMin;
			bool bPass = nSwing >= (double) limits["MinSwing"] && nSwing <= (double) limits["MaxSwing"];
			string strUnitInterval = nCrossings < 2 ? "+Inf" :
				((nLastCrossing - nFirstCrossing) * nPeriodPs / (nCrossings - 1)).ToString("F2", CultureInfo.InvariantCulture);

			string strBase = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(strSignal)), Path.GetFileNameWithoutExtension(strSignal));
			foreach (string strPicture in new string[] { "Eye.png", "TransitionEye.png" })
				using (Bitmap picture = new Bitmap(320, 240))
					picture.Save(strBase + strPicture, ImageFormat.Png);

			File.WriteAllText(strBase + ".html",
				"<html><body>\n<h1>SigTest SSC On</h1>\n" +
				"<p>Signal: " + Path.GetFullPath(strSignal) + "</p>\n" +
				"<p>Template: " + strTemplate + "</p>\n" +
				"<p>Swing: " + nSwing.ToString("F4", CultureInfo.InvariantCulture) + " V</p>\n" +
				"<p>Unit interval: " + strUnitInterval + " ps</p>\n" +
				"<p>Result: " + (bPass ? "Pass" : "Fail") + "</p>\n" +
				"<img src=\"" + strBase + "Eye.png\"/>\n<img src=\"" + strBase + "TransitionEye.png\"/>\n</body></html>\n");
			return 0;
		}
	}
}
