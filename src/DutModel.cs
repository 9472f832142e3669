/*
 * A single shared model drives a device under test through a DutConnection by sending text
 * commands that reset it, put it in electrical idle, or configure and run IBIST. For each setting
 * (swing, deemphasis, IBIST pattern, SSC, electrical idle) it keeps the value the device is
 * believed to hold and the value the latest call asks for. A call returns INFO_NO_ACTION_TAKEN
 * when the two match; otherwise it writes the settings and records each one as current only after
 * its write succeeds. CTCCommand turns a command line into SendKeys text with its special
 * characters escaped.
 */
using System;
using System.Windows.Forms;

namespace Agilent.Velmevio.Apps.FBDIMM
{
    public class DutModel
    {
        /// <summary>
        /// Built once by the static initializer; the constructor is private, so I() is the only way
        /// to reach the model.
        /// </summary>
        static DutModel s_obj = new DutModel();
        private DutModel()
        {
            MakeRegisters();
        }

        public static DutModel I()
        {
            return s_obj;
        }

        /// <summary>
        /// Every command, prompt, console option and CTC flag goes through this connection, and the
        /// properties below forward to it.
        /// </summary>
        DutConnection m_Connection = new DutConnection();

        /// <summary>
        /// PreRun connects, adjusts the southbound config register for an Ifx connection, and
        /// resets the device. When DUT control is disabled it does nothing and reports
        /// INFO_NO_ACTION_TAKEN. A failed connect calls FBDUtils.Abort.
        /// </summary>
        public FBDType.EResult PreRun()
        {
            if (!DutControlEnabled)
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }

            bool bConnect = m_Connection.PreRun();
            if (!bConnect)
            {
                FBDUtils.Abort();
            }

            if (m_Connection.Ifx)
            {
                // SetIfxSpeed writes this register's field at 17 and 16, which lies beyond a byte.
                // So for Ifx the BYTE descriptor from MakeRegisters is replaced by a DWORD one at
                // the same address.
                m_AMBREG_FBDSBCFGNXT = new AMBRegister("FBDSBCFGNXT", "1", "0x54", FBDType.ERegisterSize.DWORD, 7, 5, 68355);
            }
            // Resetting here leaves the current settings as Reset defines them, so the first
            // StartEi or StartIbist compares against a known state.
            FBDType.EResult eResult = Reset();
            if (FBDType.ResultIsError(eResult)) return eResult;
            return FBDType.EResult.SUCCESS;
        }


        /// <summary>
        /// Like PreRun, but it only checks the connection and does not reset the device.
        /// </summary>
        public FBDType.EResult PreTest()
        {
            if (!DutControlEnabled)
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }

            bool bConnect = m_Connection.PreTest();
            if (!bConnect)
            {
                FBDUtils.Abort();
            }
            return FBDType.EResult.SUCCESS;
        }

        public bool DutSupportsCtc { get { return m_Connection.DutSupportsCtc; } set { m_Connection.DutSupportsCtc = value; } }
        public bool DutControlEnabled { get { return m_Connection.DutControlEnabled; } set { m_Connection.DutControlEnabled = value; } }
        public bool AutomateDutControl { get { return m_Connection.AutomateCtcCommands; } set { m_Connection.AutomateCtcCommands = value; } }
        public bool KeepConsoleOnTop { get { return m_Connection.KeepConsoleOnTop; } set { m_Connection.KeepConsoleOnTop = value; } }
        public string Environment { get { return m_Connection.Environment; } set { m_Connection.Environment = value; } }
        public bool RestartConsole()
        {
            return m_Connection.Launch();
        }

        public FBDType.IbistPattern Pattern { get { return m_IbistPattern; } }
        public FBDType.ESsc SSC { get { return m_eSsc; } }
        public bool EI { get { return m_bEi; } }

        public FBDType.EFixture Fixture
        {
            get
            {
                return m_eFixture;
            }
            set
            {
                m_eFixture = value;
                // CTC support needs both a fixture other than MOTHERBOARD and the DATA signal.
                // This setter does not touch DutControlEnabled; only the Signal setter does.
                m_Connection.DutSupportsCtc = ((m_eFixture != FBDType.EFixture.MOTHERBOARD) && (Signal == FBDType.ESignal.DATA));
            }
        }

        public FBDType.ESignal Signal
        {
            get
            {
                return m_eSignal;
            }
            set
            {
                m_eSignal = value;
                m_Connection.DutSupportsCtc = ((m_eFixture != FBDType.EFixture.MOTHERBOARD) && (Signal == FBDType.ESignal.DATA));
                // DutControlEnabled ends up equal to DutSupportsCtc. For example, a
                // non-motherboard fixture with DATA enables control, while REF_CLOCK disables it
                // whatever the fixture.
                m_Connection.DutControlEnabled = m_Connection.DutSupportsCtc && (m_eSignal == FBDType.ESignal.DATA);
            }
        }

        /// <summary>
        /// Each setting has a current field, meaning what the device is believed to hold, and a
        /// Requested field, meaning what the latest Start call asked for.
        /// RequestedConfigAlreadyExists compares the two.
        /// </summary>
        private FBDType.IbistPattern m_IbistPattern = new FBDType.IbistPattern();
        private FBDType.IbistPattern m_IbistPatternRequested = new FBDType.IbistPattern();

        private FBDType.ESwing m_eSwing;
        private FBDType.ESwing m_eSwingRequested;

        private FBDType.EDeemphasis m_eDeemphasis;
        private FBDType.EDeemphasis m_eDeemphasisRequested;

        private FBDType.EFixture m_eFixture;
        private FBDType.ESignal m_eSignal;

        private FBDType.ESsc m_eSscRequested;
        private FBDType.ESsc m_eSsc;

        private bool m_bEiRequested = false;
        private bool m_bEi = false;

        /// <summary>
        /// Only acts on the DATA signal. It marks swing and deemphasis UNKNOWN, clears the pattern
        /// and sets electrical idle, then prompts for the AMB reset and runs Reset_agilent(). SSC
        /// is left as it was.
        /// </summary>
        public FBDType.EResult Reset()
        {
            if (Signal != FBDType.ESignal.DATA)
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }

            m_eSwing = FBDType.ESwing.UNKNOWN;
            m_eDeemphasis = FBDType.EDeemphasis.UNKNOWN;
            m_IbistPattern = new FBDType.IbistPattern();
            m_bEi = true;
            if (m_eSignal == FBDType.ESignal.DATA)
            {
                m_Connection.Prompt = "Reset the AMB.";
                return m_Connection.ExecuteCommand("Reset_agilent()", FBDType.N_TIME_1_SEC);
            }
            return FBDType.EResult.SUCCESS;
        }

        /// <summary>
        /// Electrical idle is requested as exactly the state Reset leaves behind. A second StartEi
        /// with unchanged SSC therefore matches and sends nothing.
        /// </summary>
        public FBDType.EResult StartEi()
        {
            m_eSwingRequested = FBDType.ESwing.UNKNOWN;
            m_eDeemphasisRequested = FBDType.EDeemphasis.UNKNOWN;
            m_IbistPatternRequested = new FBDType.IbistPattern();
            m_bEiRequested = true;
            if (RequestedConfigAlreadyExists())
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }

            return Reset();
        }

        /// <summary>
        /// Only SSC is compared here. For example, asking again for the SSC already recorded
        /// returns INFO_NO_ACTION_TAKEN without prompting.
        /// </summary>
        public FBDType.EResult StartClock(FBDType.ESsc eSsc)
        {
            m_eSscRequested = eSsc;
            if (m_eSsc == m_eSscRequested)
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }

            return SetSsc();
        }

        /// <summary>
        /// It first rejects electrical idle, UNKNOWN or ENUM_SIZE swing and deemphasis, and an
        /// invalid pattern. The requests are stored only after those checks pass, so a rejected
        /// call leaves the earlier request in place.
        /// </summary>
        public FBDType.EResult StartIbist(FBDType.AcqParmsDut dutParms)
        {
            if (Signal != FBDType.ESignal.DATA)
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }
            if (dutParms.ElectricalIdle)
            {
                return FBDType.EResult.ERROR_BAD_PARAMETER;
            }
            if (dutParms.Swing == FBDType.ESwing.UNKNOWN || dutParms.Swing == FBDType.ESwing.ENUM_SIZE)
            {
                return FBDType.EResult.ERROR_BAD_PARAMETER;
            }
            if (dutParms.Deemphasis == FBDType.EDeemphasis.UNKNOWN || dutParms.Deemphasis == FBDType.EDeemphasis.ENUM_SIZE)
            {
                return FBDType.EResult.ERROR_BAD_PARAMETER;
            }
            if (!dutParms.Pattern.IsValid)
            {
                return FBDType.EResult.ERROR_BAD_PARAMETER;
            }

            m_eSwingRequested = dutParms.Swing;
            m_eDeemphasisRequested = dutParms.Deemphasis;
            m_IbistPatternRequested = dutParms.Pattern;
            m_eSscRequested = dutParms.SSC;
            m_bEiRequested = false;

            if (RequestedConfigAlreadyExists())
            {
                return FBDType.EResult.INFO_NO_ACTION_TAKEN;
            }

            // Console hiding is off while the IBIST sequence runs and is set back to true
            // afterwards, whatever it was before.
            m_Connection.EnableConsoleHiding = false;
            FBDType.EResult eResult = StartIbist();
            m_Connection.EnableConsoleHiding = true;
            return eResult;
        }

        public void OnAppExit()
        {
            m_Connection.Close();
        }

        public FBDType.EResult LaunchControlPanel()
        {
            return m_Connection.ExecuteCommand("wxN4236Panel.main()", 10);
        }

        /// <summary>
        /// Maps the requested swing to a field value: SMALL gives 3, REGULAR gives 1, LARGE gives
        /// 0. Any other value gives ERROR_BAD_PARAMETER without writing anything.
        /// </summary>
        private FBDType.EResult SetSwing()
        {
            FBDType.EResult eResult;
            if (m_eSwingRequested == FBDType.ESwing.SMALL)
                eResult = WriteSwingValue(3);
            else if (m_eSwingRequested == FBDType.ESwing.REGULAR)
                eResult = WriteSwingValue(1);
            else if (m_eSwingRequested == FBDType.ESwing.LARGE)
                eResult = WriteSwingValue(0);
            else
                eResult = FBDType.EResult.ERROR_BAD_PARAMETER;

            // Results below SUCCESS count as failures. The current swing changes only on success,
            // so after a failure the next request will not match and the write is retried.
            if (eResult < FBDType.EResult.SUCCESS)
            {
                AgtAppUtilClass.UserMsg.Tell("Set swing failed: " + eResult, AgtAppUtilClass.UserMsg.EMsgType.ERROR);
            }
            else
            {
                m_eSwing = m_eSwingRequested;
            }
            return eResult;
        }

        /// <summary>
        /// Writes the same value into field 4..3 of the southbound register, then of the northbound
        /// one. It stops after a southbound failure, so the northbound write never runs alone. sOut
        /// is reused for both commands and each one is logged.
        /// </summary>
        private FBDType.EResult WriteSwingValue(uint nValue)
        {
            m_Connection.PrintComment("Setting southbound voltage swing to '" + FBDType.ToString(m_eSwingRequested) + "'.");
            FBDType.EResult eResult;
            string sOut = "";
            m_AMBREG_FBDSBCFGNXT.MakeWriteCommand(ref sOut, 4, 3, nValue);
            eResult = m_Connection.ExecuteCommand(sOut, 10);
            FBDUtils.WriteToLog("DC: " + sOut);
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }

            m_Connection.PrintComment("Setting northbound voltage swing to '" + FBDType.ToString(m_eSwingRequested) + "'.");
            m_AMBREG_FBDNBCFGNXT.MakeWriteCommand(ref sOut, 4, 3, nValue);
            eResult = m_Connection.ExecuteCommand(sOut, 10);
            FBDUtils.WriteToLog("DC: " + sOut);
            return eResult;
        }

        /// <summary>
        /// Deemphasis maps 0, 3.5, 6.0 and 9.5 dB to 0, 1, 2 and 3 in field 2..1 of both config
        /// registers. Other values are rejected as bad parameters.
        /// </summary>
        private FBDType.EResult SetDeemphasis()
        {
            FBDType.EResult eResult;
            if (m_eDeemphasisRequested == FBDType.EDeemphasis.dB0)
                eResult = WriteDeemphasisValue(0);
            else if (m_eDeemphasisRequested == FBDType.EDeemphasis.dB3_5)
                eResult = WriteDeemphasisValue(1);
            else if (m_eDeemphasisRequested == FBDType.EDeemphasis.dB6_0)
                eResult = WriteDeemphasisValue(2);
            else if (m_eDeemphasisRequested == FBDType.EDeemphasis.dB9_5)
                eResult = WriteDeemphasisValue(3);
            else
                eResult = FBDType.EResult.ERROR_BAD_PARAMETER;

            if (eResult < FBDType.EResult.SUCCESS)
            {
                AgtAppUtilClass.UserMsg.Tell("Set deemphasis failed: " + eResult, AgtAppUtilClass.UserMsg.EMsgType.ERROR);
            }
            else
            {
                m_eDeemphasis = m_eDeemphasisRequested;
            }
            return eResult;
        }

        /// <summary>
        /// Follows the same southbound-then-northbound order as WriteSwingValue, using field 2..1.
        /// </summary>
        private FBDType.EResult WriteDeemphasisValue(uint nValue)
        {
            m_Connection.PrintComment("Setting southbound deemphasis level to '" + FBDType.ToString(m_eDeemphasisRequested) + "'.");
            FBDType.EResult eResult;
            string sOut = "";
            m_AMBREG_FBDSBCFGNXT.MakeWriteCommand(ref sOut, 2, 1, nValue);
            eResult = m_Connection.ExecuteCommand(sOut, 10);
            FBDUtils.WriteToLog("DC: " + sOut);
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }
            m_Connection.PrintComment("Setting northbound deemphasis level to '" + FBDType.ToString(m_eDeemphasisRequested) + "'.");
            m_AMBREG_FBDNBCFGNXT.MakeWriteCommand(ref sOut, 2, 1, nValue);
            eResult = m_Connection.ExecuteCommand(sOut, 10);
            FBDUtils.WriteToLog("DC: " + sOut);
            return eResult;
        }

        /// <summary>
        /// Writes the pattern's AsUlong into field 23..0 of both pattern buffers. The northbound
        /// write runs only if the southbound one succeeded, and the pattern is recorded as current
        /// only if both did.
        /// </summary>
        private FBDType.EResult SetIbistPattern()
        {
            m_Connection.PrintComment("Setting southbound IBIST Pattern to '" + m_IbistPatternRequested.AsString + "'.");
            FBDType.EResult eResult;
            string sOut = "";
            m_AMBREG_SBFIBPATTBUF1.MakeWriteCommand(ref sOut, 23, 0, m_IbistPatternRequested.AsUlong);
            eResult = m_Connection.ExecuteCommand(sOut, 10);
            FBDUtils.WriteToLog("DC: " + sOut);

            if (eResult >= FBDType.EResult.SUCCESS)
            {
                m_Connection.PrintComment("Setting northbound IBIST Pattern to '" + m_IbistPatternRequested.AsString + "'.");
                m_AMBREG_NBFIBPATTBUF1.MakeWriteCommand(ref sOut, 23, 0, m_IbistPatternRequested.AsUlong);
                eResult = m_Connection.ExecuteCommand(sOut, 10);
                FBDUtils.WriteToLog("DC: " + sOut);
            }
            if (eResult < FBDType.EResult.SUCCESS)
            {
                AgtAppUtilClass.UserMsg.Tell("Set IBIST pattern failed:" + eResult, AgtAppUtilClass.UserMsg.EMsgType.ERROR);
            }
            else
            {
                m_IbistPattern = m_IbistPatternRequested;
            }
            return eResult;
        }

        /// <summary>
        /// No register is written. For REF_CLOCK the user is asked to set the clock by hand, and
        /// Cancel calls FBDUtils.Cancel; for other signals the request is simply recorded as
        /// current.
        /// </summary>
        private FBDType.EResult SetSsc()
        {
            if (Signal == FBDType.ESignal.REF_CLOCK)
            {
                DialogResult dr = AgtAppUtilClass.UserMsg.Ask("Configure the reference clock with SSC = " + m_eSscRequested, "Configuration change needed", MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button1);
                if (dr == DialogResult.Cancel)
                {
                    FBDUtils.Cancel();
                }
            }
            m_eSsc = m_eSscRequested;
            return FBDType.EResult.SUCCESS;
        }

        /// <summary>
        /// Maps the global speed to the speed field: 3.2 Gb/s gives 1, 4.0 gives 2, 4.8 gives 3.
        /// Only the southbound config register is written.
        /// </summary>
        private FBDType.EResult SetIfxSpeed()
        {
            FBDType.EResult eResult;
            ulong value = 0;

            switch (AppModel.I().Speed)
            {
                case FBDType.ESpeed.Gbs_3_2:
                    value = 1;
                    break;
                case FBDType.ESpeed.Gbs_4_0:
                    value = 2;
                    break;
                case FBDType.ESpeed.Gbs_4_8:
                    value = 3;
                    break;
                default:
                    AgtAppUtilClass.UserMsg.Tell("MakeIfxPrefix:Unhandled ESpeed value", AgtAppUtilClass.UserMsg.EMsgType.INTERNAL_ERROR);
                    FBDUtils.Abort();
                    break;
            }

            m_Connection.PrintComment("Setting speed bit to '" + value + "'.");
            string sOut = "";
            m_AMBREG_FBDSBCFGNXT.MakeWriteCommand(ref sOut, 17, 16, value);
            eResult = m_Connection.ExecuteCommand(sOut, 10);
            FBDUtils.WriteToLog("DC: " + sOut);

            return eResult;
        }

        /// <summary>
        /// After the user is prompted with the settings and Configure_ibist_agilent() runs, the
        /// order is: Ifx speed, swing, deemphasis, pattern, SSC, then Run_ibist_agilent(). The
        /// first failure returns at once, and settings already written stay recorded as current.
        /// </summary>
        private FBDType.EResult StartIbist()
        {
            // The SSC line is shown only for a MOTHERBOARD fixture.
            string sSsc = Fixture == FBDType.EFixture.MOTHERBOARD ? "SSC = " + m_eSscRequested : "";
            FBDType.EResult eResult;
            m_Connection.Prompt = "Start IBIST with the following parameters:\n\nSwing size = " +
                FBDType.ToString(m_eSwingRequested) + "\nDeemphasis level = " +
                FBDType.ToString(m_eDeemphasisRequested) + "\nPattern = " +
                m_IbistPatternRequested.AsString + "\n" + sSsc;

            eResult = m_Connection.ExecuteCommand("Configure_ibist_agilent()", 2000);
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }

            if (m_Connection.Ifx)
            {
                eResult = SetIfxSpeed();
                if (eResult < FBDType.EResult.SUCCESS)
                {
                    return eResult;
                }
            }

            eResult = SetSwing();
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }

            eResult = SetDeemphasis();
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }

            eResult = SetIbistPattern();
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }

            eResult = SetSsc();
            if (eResult < FBDType.EResult.SUCCESS)
            {
                return eResult;
            }

            eResult = m_Connection.ExecuteCommand("Run_ibist_agilent()", 2000);
            // Electrical idle is cleared once the run command has been sent, whatever its result.
            m_bEi = false;

            return eResult;
        }

        /// <summary>
        /// Descriptors are built from fixed names, addresses, sizes and numbers. Both config
        /// registers start as BYTE, and PreRun may replace the southbound one.
        /// </summary>
        private void MakeRegisters()
        {
            m_AMBREG_FBDSBCFGNXT = new AMBRegister("FBDSBCFGNXT", "1", "0x54", FBDType.ERegisterSize.BYTE, 7, 5, 3);
            m_AMBREG_FBDNBCFGNXT = new AMBRegister("FBDNBCFGNXT", "1", "0x55", FBDType.ERegisterSize.BYTE, 7, 5, 3);
            m_AMBREG_SBFIBPATTBUF1 = new AMBRegister("SBFIBPATTBUF1", "6", "0x88", FBDType.ERegisterSize.DWORD, 31, 24, 183549);
            m_AMBREG_NBFIBPATTBUF1 = new AMBRegister("NBFIBPATTBUF1", "6", "0xC8", FBDType.ERegisterSize.DWORD, 31, 24, 183549);
        }

        AMBRegister m_AMBREG_FBDSBCFGNXT;
        AMBRegister m_AMBREG_FBDNBCFGNXT;
        AMBRegister m_AMBREG_SBFIBPATTBUF1;
        AMBRegister m_AMBREG_NBFIBPATTBUF1;

        /// <summary>
        /// Every setting must match its request. Pattern differences count only when the
        /// PromptPatternChange setting is true. For example, with that setting false, equal swing,
        /// deemphasis, SSC and idle give true even if the patterns differ.
        /// </summary>
        private bool RequestedConfigAlreadyExists()
        {
            // bool.Parse accepts only "true" or "false" (ignoring case and surrounding
            // whitespace). Any other value throws FormatException, and null throws
            // ArgumentNullException.
            bool bPromptPatternChange = bool.Parse(FBDUtils.GetConfigVal("PromptPatternChange"));
            bool bPatternsDifferent = bPromptPatternChange && !m_IbistPattern.Equals(m_IbistPatternRequested);

            return ((m_eSwing == m_eSwingRequested) &&
                (m_eDeemphasis == m_eDeemphasisRequested) &&
                !bPatternsDifferent &&
                (m_eSsc == m_eSscRequested) &&
                (m_bEi == m_bEiRequested));
        }
    }

    /// <summary>
    /// Builds SendKeys text: each character that SendKeys treats as special is wrapped in braces so
    /// it is typed literally, and the whole command is framed with ENTER keystrokes.
    /// </summary>
    public class CTCCommand
    {
        string m_strCommand;
        public string Python { get { return m_strCommand; } }
        public CTCCommand(string strCmd)
        {
            // "^Z" is kept unescaped so that SendKeys reads it as Ctrl+Z rather than the literal
            // characters.
            if (strCmd == "^Z")
            {
                m_strCommand = strCmd;
            }
            else
            {
                for (int i = 0; i < strCmd.Length; i++)
                {
                    char c = strCmd[i];
                    if (IsSendKeysReservedChar(c))
                    {
                        m_strCommand += "{" + c + "}";
                    }
                    else
                    {
                        m_strCommand += c;
                    }
                }
            }
            // For example, "a+b" becomes "{ENTER}a{+}b{ENTER}". An empty command becomes two
            // ENTERs, because appending to a null string yields the other operand.
            m_strCommand = "{ENTER}" + m_strCommand + "{ENTER}";
        }

        /// <summary>
        /// Returns true only for + ^ % ~ ( ) [ and ]; every other character is passed through
        /// unchanged.
        /// </summary>
        static private bool IsSendKeysReservedChar(char c)
        {
            if (c == '+') return true;
            if (c == '^') return true;
            if (c == '%') return true;
            if (c == '~') return true;
            if (c == '(') return true;
            if (c == ')') return true;
            if (c == '[') return true;
            if (c == ']') return true;
            return false;
        }
    }
}
