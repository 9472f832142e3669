/*
 * Keeps a shadow copy of one register's value and turns field writes into command strings. A
 * caller asks MakeWriteCommand for a field change. SetField checks the bit range against the
 * register width and the reserved span, clears the field with a mask and ORs the new bits in. Only
 * then is the whole updated value formatted into an LLWriteRegister call. The integer value of the
 * size enum is used as the register width in bits, and because m_nValue persists between calls,
 * each command also carries fields set by earlier successful writes.
 */
namespace Agilent.Velmevio.Apps.FBDIMM
{
    //--------------------------------------------------------------------------
    // Manage the registers
    //--------------------------------------------------------------------------
    class AMBRegister
    {
        // Fields
        string  m_strName;
        string  m_strFunction;
        string  m_strOffset;
        /// <summary>
        /// Full register contents, set by the constructor and changed afterwards only by SetField
        /// and ZeroField, so successive field writes accumulate here.
        /// </summary>
        ulong   m_nValue;
        FBDType.ERegisterSize m_eSize;
        /// <summary>
        /// m_nMSRB and m_nLSRB bound an inclusive reserved bit span, and any field that touches or
        /// covers it is rejected by ValidateSetFieldParms.
        /// </summary>
        int     m_nMSRB;
        int     m_nLSRB;
        //----------------------------------------------------------------------
        public AMBRegister(string strName, string strFunction, string strOffset, FBDType.ERegisterSize eSize, int nMSRB, int nLSRB, ulong nInitialValue)
        {
            m_strName       = strName;
            m_strFunction   = strFunction;
            m_strOffset     = strOffset;
            m_eSize         = eSize;
            m_nMSRB         = nMSRB;
            m_nLSRB         = nLSRB;
            m_nValue        = nInitialValue;
        } // constructor
        //----------------------------------------------------------------------
        public FBDType.EResult MakeWriteCommand(ref string strCommand, int nMSB, int nLSB, ulong nValue)
        {
            //------------------------------------------------------------------
            // Set the field in m_nValue. If any errors occur, return them.
            //------------------------------------------------------------------
            FBDType.EResult eResult = this.SetField(nMSB, nLSB, nValue);
            // Validation runs before ZeroField, so a rejected field leaves m_nValue untouched and
            // no command string is produced.
            if(FBDType.ResultIsError(eResult)) return eResult;
            //------------------------------------------------------------------
            // Make the command string based on the size of the register
            //------------------------------------------------------------------
            switch(m_eSize)
            {
                // The hex digit count follows the width (2, 4 or 8 digits), and the whole register
                // value is written, not just the new field.
                case FBDType.ERegisterSize.BYTE:
                    strCommand = "LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0," + m_strFunction
                        + "," + m_strOffset + ",AMBREGS.ACCFLGS_WRTBYTE," + string.Format("0x{0:x2}", m_nValue) + ")";
                    break;
                case FBDType.ERegisterSize.WORD:
                    strCommand = "LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0," + m_strFunction
                        + "," + m_strOffset + ",AMBREGS.ACCFLGS_WRTWORD," + string.Format("0x{0:x4}", m_nValue) + ")";
                    break;
                case FBDType.ERegisterSize.DWORD:
                    strCommand = "LLWriteRegister(CTC.SLTTYP_TESTSLOTS,0xb0," + m_strFunction
                        + "," + m_strOffset + ",AMBREGS.ACCFLGS_WRTDWORD," + string.Format("0x{0:x8}", m_nValue) + ")";
                    break;
                default:
                    eResult = FBDType.EResult.INTERNAL_ERROR_UNHANDLED_ENUM_VALUE;
                    break;
            }
            // Holds SUCCESS from SetField unless the size was not one of the three handled cases.
            return eResult;
        } // MakeWriteCommand
        //----------------------------------------------------------------------
        private FBDType.EResult SetField(int nMSB, int nLSB, ulong nValue)
        {
            //------------------------------------------------------------------
            // Validate the given parameters and check if the nValue will set the
            // correct number of bits
            //------------------------------------------------------------------
            if(!this.ValidateSetFieldParms(nMSB, nLSB, nValue)) return FBDType.EResult.ERROR_BAD_PARAMETER;
            //------------------------------------------------------------------
            // Zero the field in the register that will be set
            //------------------------------------------------------------------
            this.ZeroField(nMSB, nLSB);
            //------------------------------------------------------------------
            // Set the value of the field
            //------------------------------------------------------------------
            m_nValue |= (nValue << nLSB);
            //------------------------------------------------------------------
            // Return success
            //------------------------------------------------------------------
            return FBDType.EResult.SUCCESS;
        } // SetField
        //----------------------------------------------------------------------
        private bool ValidateSetFieldParms(int nMSB, int nLSB, ulong nValue)
        {
            /* Check:
             *  Register isn't bitwise reserved or read only,
             *  nMSB >= nLSB
             *  The field is within the bounds of the register
             *  nValue fits into the field
             */
            bool    bBoundsOk
                =   nLSB >= 0
                &&  nMSB <= (int) m_eSize - 1
                &&  nMSB >= nLSB;

            // Since + binds tighter than >>, this shifts by the field width: for bits 7..4 the
            // shift is 4, so 0xF gives 0 and fits, while 0x10 gives 1 and is rejected.
            bool    bValueFits
                =   nValue >> (nMSB - nLSB) + 1 == 0;

            // With reserved bits 5..3, field 7..6 passes, field 4..0 fails because its MSB lies in
            // the span, and field 7..0 fails by the third clause because it straddles the span.
            bool    bFieldIsReserved
                =  (nLSB <= m_nMSRB && nLSB >= m_nLSRB)
                || (nMSB <= m_nMSRB && nMSB >= m_nLSRB)
                || (nMSB > m_nMSRB && nLSB < m_nLSRB);

            // All three checks must hold for SetField to go on and modify the register.
            return bBoundsOk && bValueFits && !bFieldIsReserved;
        } // ValidateSetFieldParms
        //----------------------------------------------------------------------
        private void ZeroField(int nMSB, int nLSB)
        {
            ulong nZeroMask = 0;

            // The mask has ones everywhere outside the field within the register width; for width
            // 8 and field 5..2 it becomes 0b11000011, or 0xC3.
            for(int i = 0; i < (int) m_eSize; ++i)
            {
                if(i < nLSB || i > nMSB)
                    nZeroMask |= (1UL << i);
            }

            // The AND clears the field and also any bits at or above the register width, since the
            // mask is zero there.
            m_nValue &= nZeroMask;
        }
        //----------------------------------------------------------------------
    } // AMBRegister
} // namespace Agilent.Velmevio.Apps.FBDIMM
