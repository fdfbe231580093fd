/*
 * Defines the field layout used to pack and unpack bitmap-driven ISO 8583 style messages, and
 * turns a parsed PcPosMsg into a PosResult for the caller. The constructor hands the fld table to
 * setFieldPackager from the base packager, so each field number maps to the packager at the same
 * array index. ConvertValidatedPosResult is the entry point for results. It tests the message type
 * and fields 3 and 39 in a fixed order, then either builds a short PosResult with a fixed response
 * code or delegates to ConvertMsgToResult. ConvertMsgToResult copies present fields onto PosResult
 * properties, and for field 61 it decrypts a card value and matches it against encrypted entries
 * in the application settings.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using DALLEVO.PcPos.Infrastructure;

namespace MessageEngine
{
    /// <summary>
    /// The packager designed to parse HyperCom <see cref="ISOMsg"/>'s.
    /// </summary>
    internal class HypercomPackager : ISOBasePackager
    {
        /// <summary>
        /// Passed as the padding argument of fields 32, 33, 35, 97, 99 and 100, where most numeric
        /// fields pass a literal true. Because it is static, it is assigned before the instance
        /// initializer of fld reads it.
        /// </summary>
        private static bool pad = false;

        /// <summary>
        /// Field packager table indexed by field number: entry 0 handles the message type
        /// indicator, entry 1 the bitmap, and entries 2 to 128 the data elements, so the array must
        /// keep 129 entries in this order. In each entry the first argument is the field length and
        /// the second its description. Inserting or removing a line shifts every later field onto
        /// the wrong packager.
        /// </summary>
        protected ISOFieldPackager[] fld = {
                /* 000 */ new MessageEngine.ISOFields.IFB_NUMERIC (  4, "MESSAGE TYPE INDICATOR", true),
                /* 001 */ new MessageEngine.ISOFields.IFB_BITMAP (  16, "BIT MAP"            ),
                /* 002 */ new MessageEngine.ISOFields.IFB_LLNUM (  20, "PAN - PRIMARY ACCOUNT NUMBER", true),
                /* 003 */ new MessageEngine.ISOFields.IFB_NUMERIC (  6, "PROCESSING CODE", true),
                /* 004 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 12, "AMOUNT, TRANSACTION", true),
                /* 005 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 12, "AMOUNT, SETTLEMENT", true),
                /* 006 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 12, "AMOUNT, CARDHOLDER BILLING", true),
                /* 007 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 10, "TRANSMISSION DATE AND TIME", true),
                /* 008 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 8,  "AMOUNT, CARDHOLDER BILLING FEE", true),
                /* 009 */ new MessageEngine.ISOFields.IF_CHAR ( 8, "CONVERSION RATE, SETTLEMENT"),
                /* 010 */ new MessageEngine.ISOFields.IF_CHAR ( 8, "CONVERSION RATE, CARDHOLDER BILLING"),
                /* 011 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 6, "SYSTEM TRACE AUDIT NUMBER", true),
                /* 012 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 6, "TIME, LOCAL TRANSACTION", true),
                /* 013 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 4, "DATE, LOCAL TRANSACTION", true),
                /* 014 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 4, "DATE, EXPIRATION", true),
                /* 015 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 4, "DATE, SETTLEMENT", true),
                /* 016 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 4, "DATE, CONVERSION", true),
                /* 017 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 4, "DATE, CAPTURE", true),
                /* 018 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 4, "MERCHANTS TYPE", true),
                /* 019 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 3, "ACQUIRING INSTITUTION COUNTRY CODE", true),
                /* 020 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 3, "PAN EXTENDED COUNTRY CODE", true),
                /* 021 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 3, "FORWARDING INSTITUTION COUNTRY CODE", true),
                /* 022 */ new MessageEngine.ISOFields.IFB_NUMERIC (3, "POINT OF SERVICE ENTRY MODE", true),
                /* 023 */ new MessageEngine.ISOFields.IFB_NUMERIC (3, "CARD SEQUENCE NUMBER", true),
                /* 024 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 3, "NETWORK INTERNATIONAL IDENTIFIEER", true),
                /* 025 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 2, "POINT OF SERVICE CONDITION CODE", true),
                /* 026 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 2, "POINT OF SERVICE PIN CAPTURE CODE", true),
                /* 027 */ new MessageEngine.ISOFields.IFB_NUMERIC ( 1, "AUTHORIZATION IDENTIFICATION RESP LEN", true),
                /* 028 */ new MessageEngine.ISOFields.IFB_AMOUNT ( 9,  "AMOUNT, TRANSACTION FEE", true),
                /* 029 */ new MessageEngine.ISOFields.IFB_AMOUNT ( 9,  "AMOUNT, SETTLEMENT FEE", true),
                /* 030 */ new MessageEngine.ISOFields.IFB_AMOUNT ( 9,  "AMOUNT, TRANSACTION PROCESSING FEE", true),
                /* 031 */ new MessageEngine.ISOFields.IFB_AMOUNT ( 9,  "AMOUNT, SETTLEMENT PROCESSING FEE", true),
                /* 032 */ new MessageEngine.ISOFields.IFB_LLNUM ( 11, "ACQUIRING INSTITUTION IDENT CODE", pad),
                /* 033 */ new MessageEngine.ISOFields.IFB_LLNUM ( 11, "FORWARDING INSTITUTION IDENT CODE", pad),
                /* 034 */ new MessageEngine.ISOFields.IFB_LLCHAR ( 28, "PAN EXTENDED"),
                /* 035 */ new MessageEngine.ISOFields.IFB_LLNUM ( 37, "TRACK 2 DATA", pad, true),
                /* 036 */ new MessageEngine.ISOFields.IFB_LLLCHAR (104, "TRACK 3 DATA"),
                /* 037 */ new MessageEngine.ISOFields.IF_CHAR (12, "RETRIEVAL REFERENCE NUMBER", false),
                /* 038 */ new MessageEngine.ISOFields.IF_CHAR (6,  "AUTHORIZATION IDENTIFICATION RESPONSE"),
                /* 039 */ new MessageEngine.ISOFields.IF_CHAR (2,  "RESPONSE CODE", true),
                /* 040 */ new MessageEngine.ISOFields.IF_CHAR (3,  "SERVICE RESTRICTION CODE"),
                /* 041 */ new MessageEngine.ISOFields.IF_CHAR (8,  "CARD ACCEPTOR TERMINAL IDENTIFICACION", true),
                /* 042 */ new MessageEngine.ISOFields.IF_CHAR (15, "CARD ACCEPTOR IDENTIFICATION CODE"),
                /* 043 */ new MessageEngine.ISOFields.IF_CHAR (40, "CARD ACCEPTOR NAME/LOCATION"),
                /* 044 */ new MessageEngine.ISOFields.IFB_LLCHAR (99, "ADITIONAL RESPONSE DATA"),
                /* 045 */ new MessageEngine.ISOFields.IFB_LLCHAR (76, "TRACK 1 DATA"),
                /* 046 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "ADITIONAL DATA - ISO"),
                /* 047 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "ADITIONAL DATA - NATIONAL"),
                /* 048 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "ADITIONAL DATA - PRIVATE"),
                /* 049 */ new MessageEngine.ISOFields.IF_CHAR (3, "CURRENCY CODE, TRANSACTION"),
                /* 050 */ new MessageEngine.ISOFields.IF_CHAR (3, "CURRENCY CODE, SETTLEMENT"),
                /* 051 */ new MessageEngine.ISOFields.IF_CHAR (3, "CURRENCY CODE, CARDHOLDER BILLING"),
                /* 052 */ new MessageEngine.ISOFields.IFB_BINARY (8, "PIN DATA"),
                /* 053 */ new MessageEngine.ISOFields.IFB_NUMERIC (16, "SECURITY RELATED CONTROL INFORMATION", true),
                /* 054 */ new MessageEngine.ISOFields.IFB_LLLCHAR (120, "ADDITIONAL AMOUNTS"),
                /* 055 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO"),
                /* 056 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO"),
                /* 057 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL"),
                /* 058 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL"),
                /* 059 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL"),
                /* 060 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE"),
                /* 061 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE"),
                /* 062 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE"),
                /* 063 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE"),
                /* 064 */ new MessageEngine.ISOFields.IFB_BINARY (8, "MESSAGE AUTHENTICATION CODE FIELD"),
                /* 065 */ new MessageEngine.ISOFields.IFB_BINARY (1, "BITMAP, EXTENDED"),
                /* 066 */ new MessageEngine.ISOFields.IFB_NUMERIC (1, "SETTLEMENT CODE", true),
                /* 067 */ new MessageEngine.ISOFields.IFB_NUMERIC (2, "EXTENDED PAYMENT CODE", true),
                /* 068 */ new MessageEngine.ISOFields.IFB_NUMERIC (3, "RECEIVING INSTITUTION COUNTRY CODE", true),
                /* 069 */ new MessageEngine.ISOFields.IFB_NUMERIC (3, "SETTLEMENT INSTITUTION COUNTRY CODE", true),
                /* 070 */ new MessageEngine.ISOFields.IFB_NUMERIC (3, "NETWORK MANAGEMENT INFORMATION CODE", true),
                /* 071 */ new MessageEngine.ISOFields.IFB_NUMERIC (4, "MESSAGE NUMBER", true),
                /* 072 */ new MessageEngine.ISOFields.IFB_NUMERIC (4, "MESSAGE NUMBER LAST", true),
                /* 073 */ new MessageEngine.ISOFields.IFB_NUMERIC (6, "DATE ACTION", true),
                /* 074 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "CREDITS NUMBER", true),
                /* 075 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "CREDITS REVERSAL NUMBER", true),
                /* 076 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "DEBITS NUMBER", true),
                /* 077 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "DEBITS REVERSAL NUMBER", true),
                /* 078 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "TRANSFER NUMBER", true),
                /* 079 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "TRANSFER REVERSAL NUMBER", true),
                /* 080 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "INQUIRIES NUMBER", true),
                /* 081 */ new MessageEngine.ISOFields.IFB_NUMERIC (10, "AUTHORIZATION NUMBER", true),
                /* 082 */ new MessageEngine.ISOFields.IFB_NUMERIC (12, "CREDITS, PROCESSING FEE AMOUNT", true),
                /* 083 */ new MessageEngine.ISOFields.IFB_NUMERIC (12, "CREDITS, TRANSACTION FEE AMOUNT", true),
                /* 084 */ new MessageEngine.ISOFields.IFB_NUMERIC (12, "DEBITS, PROCESSING FEE AMOUNT", true),
                /* 085 */ new MessageEngine.ISOFields.IFB_NUMERIC (12, "DEBITS, TRANSACTION FEE AMOUNT", true),
                /* 086 */ new MessageEngine.ISOFields.IFB_NUMERIC (16, "CREDITS, AMOUNT", true),
                /* 087 */ new MessageEngine.ISOFields.IFB_NUMERIC (16, "CREDITS, REVERSAL AMOUNT", true),
                /* 088 */ new MessageEngine.ISOFields.IFB_NUMERIC (16, "DEBITS, AMOUNT", true),
                /* 089 */ new MessageEngine.ISOFields.IFB_NUMERIC (16, "DEBITS, REVERSAL AMOUNT", true),
                /* 090 */ new MessageEngine.ISOFields.IFB_NUMERIC (42, "ORIGINAL DATA ELEMENTS", true),
                /* 091 */ new MessageEngine.ISOFields.IF_CHAR(1, "FILE UPDATE CODE"),
                /* 092 */ new MessageEngine.ISOFields.IF_CHAR(2, "FILE SECURITY CODE"),
                /* 093 */ new MessageEngine.ISOFields.IF_CHAR(6, "RESPONSE INDICATOR"),
                /* 094 */ new MessageEngine.ISOFields.IF_CHAR(7, "SERVICE INDICATOR"),
                /* 095 */ new MessageEngine.ISOFields.IF_CHAR(42, "REPLACEMENT AMOUNTS"),
                /* 096 */ new MessageEngine.ISOFields.IFB_BINARY (16, "MESSAGE SECURITY CODE"),
                /* 097 */ new MessageEngine.ISOFields.IFB_AMOUNT ( 17, "AMOUNT, NET SETTLEMENT", pad),
                /* 098 */ new MessageEngine.ISOFields.IF_CHAR (25, "PAYEE"),
                /* 099 */ new MessageEngine.ISOFields.IFB_LLNUM ( 11, "SETTLEMENT INSTITUTION IDENT CODE", pad),
                /* 100 */ new MessageEngine.ISOFields.IFB_LLNUM ( 11, "RECEIVING INSTITUTION IDENT CODE", pad),
                /* 101 */ new MessageEngine.ISOFields.IFB_LLCHAR (17, "FILE NAME"),
                /* 102 */ new MessageEngine.ISOFields.IFB_LLCHAR (28, "ACCOUNT IDENTIFICATION 1"),
                /* 103 */ new MessageEngine.ISOFields.IFB_LLNUM (99, "ACCOUNT IDENTIFICATION 2", true),
                /* 104 */ new MessageEngine.ISOFields.IFB_LLLCHAR (100, "TRANSACTION DESCRIPTION"),
                /* 105 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 106 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 107 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 108 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 109 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 110 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 111 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED ISO USE"),
                /* 112 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 113 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 114 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 115 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 116 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 117 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 118 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 119 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED NATIONAL USE"),
                /* 120 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 121 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 122 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 123 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 124 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 125 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 126 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 127 */ new MessageEngine.ISOFields.IFB_LLLCHAR (999, "RESERVED PRIVATE USE"),
                /* 128 */ new MessageEngine.ISOFields.IFB_BINARY (8, "MAC 2"),
                    };
        /// <summary>
        /// Builds a packager whose layout is the fld table. Instance field initializers run before
        /// the constructor body, so fld is fully built when it is registered here.
        /// </summary>
        internal HypercomPackager()
            : base()
        {
            // Registers the table with the base packager, so packing and unpacking use these
            // per-field definitions.
            setFieldPackager(fld);
        }

        /// <summary>
        /// Maps a parsed message to a PosResult and returns null for a null message. The branches
        /// are tested top to bottom and the first match wins, so the field 39 test for
        /// ALDEFENCancleRes runs before the field 3 tests for timeout and NACK; a message matching
        /// both goes through full conversion. The fixed-code branches build a PosResult that holds
        /// only ResponseCode and its ResponseDescription in the requested language, with no other
        /// field copied.
        /// </summary>
        internal DALLEVO.PcPos.Infrastructure.PosResult ConvertValidatedPosResult(PcPosMsg pcPosMsg, DALLEVO.PcPos.Infrastructure.ResponseLanguage language)
        {
            if (pcPosMsg == null)
            {
                return null;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENCancleRes)
            {
                // A field 39 value of ALDEFENCancleRes is converted in full, so the message's own
                // response code and remaining fields reach the caller.
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(3) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENTimeout)
            {
                // Example: an MTI equal to ALDEFENMti with field 3 equal to ALDEFENTimeout gives a
                // result with code "68" and whatever text GetResponseMessage returns for it in the
                // chosen language.
                DALLEVO.PcPos.Infrastructure.PosResult r = new DALLEVO.PcPos.Infrastructure.PosResult();
                r.ResponseCode = "68";
                r.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, r.ResponseCode);
                return r;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(3) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNack)
            {
                // Same shape as the timeout branch, but field 3 equal to ALDEFENNack yields code
                // "72".
                DALLEVO.PcPos.Infrastructure.PosResult r = new DALLEVO.PcPos.Infrastructure.PosResult();
                r.ResponseCode = "72";
                r.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, r.ResponseCode);
                return r;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNoTransactionRes)
            {
                // Field 39 equal to ALDEFENNoTransactionRes yields the fixed code "08" with its
                // localized description.
                DALLEVO.PcPos.Infrastructure.PosResult r = new DALLEVO.PcPos.Infrastructure.PosResult();
                r.ResponseCode = "08";
                r.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, r.ResponseCode);
                return r;
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && (pcPosMsg.getString(3) != null && pcPosMsg.getString(3).EndsWith("0003")))
            {
                // A processing code ending in "0003" goes through full conversion, where the same
                // suffix sends field 60 to CardNumberHash_Sha2 rather than ChargeEmergencyNumber.
                // The null test guards EndsWith, because getString(3) is called here without a
                // hasField check.
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENAckRes)
            {
                // The ACK, NACK, invalid and access response codes in field 39 all pass to full
                // conversion, so ResponseCode comes from the message itself.
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNackRes)
            {
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENInvalidRes)
            {
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENAccessRes)
            {
                return ConvertMsgToResult(pcPosMsg, language);
            }
            else if (pcPosMsg.getMTI() == DALLEVO.PcPos.Infrastructure.Common.ALDEFENMti && pcPosMsg.getString(39) == DALLEVO.PcPos.Infrastructure.Common.ALDEFENNoTransactionRes)
            {
                return ConvertMsgToResult(pcPosMsg, language);
            }
            // if message doesn't have proccessing code then error occured
            else if (!pcPosMsg.hasField(3))
            {
                // Reached only when no earlier branch matched and field 3 is absent. A message
                // that does carry field 3 falls through to full conversion instead.
                DALLEVO.PcPos.Infrastructure.PosResult r = new DALLEVO.PcPos.Infrastructure.PosResult();
                r.ResponseCode = "20";
                r.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, r.ResponseCode);
                return r;
            }
            else
                return ConvertMsgToResult(pcPosMsg, language);
        }

        /// <summary>
        /// Copies each present field onto the matching PosResult property and leaves properties for
        /// absent fields at their defaults, so a message with none of these fields gives an empty
        /// result. Field 39 also fills ResponseDescription through GetResponseMessage in the given
        /// language. pcPosMsg is not tested for null here; ConvertValidatedPosResult returns before
        /// calling it with null.
        /// </summary>
        internal DALLEVO.PcPos.Infrastructure.PosResult ConvertMsgToResult(PcPosMsg pcPosMsg,
            DALLEVO.PcPos.Infrastructure.ResponseLanguage language)
        {
            DALLEVO.PcPos.Infrastructure.PosResult Result = new DALLEVO.PcPos.Infrastructure.PosResult();
            //-------------------------------------
            if (pcPosMsg.hasField(6)) Result.AffectiveAmount = pcPosMsg.getString(6);
            // Field 6 feeds AffectiveAmount, field 11 SerialId, field 37 RRN and field 38
            // TraceNumber, each stored as the raw string from getString with no parsing.
            if (pcPosMsg.hasField(11)) Result.SerialId = pcPosMsg.getString(11);
            if (pcPosMsg.hasField(37)) Result.RRN = pcPosMsg.getString(37);
            if (pcPosMsg.hasField(38)) Result.TraceNumber = pcPosMsg.getString(38);
            if (pcPosMsg.hasField(39))
            {
                Result.ResponseCode = pcPosMsg.getString(39);
                Result.ResponseDescription = DALLEVO.PcPos.Infrastructure.Common.GetResponseMessage(language, Result.ResponseCode);
            }

            if (pcPosMsg.hasField(41)) Result.TerminalId = pcPosMsg.getString(41);
            // Field 46 becomes TxnDate and field 47 POS_Version, kept as strings with no format
            // check here.
            if (pcPosMsg.hasField(46)) Result.TxnDate = pcPosMsg.getString(46);
            if (pcPosMsg.hasField(47)) Result.POS_Version = pcPosMsg.getString(47);
            if (pcPosMsg.hasField(54)) Result.ReqAmount = pcPosMsg.getString(54);
            // Field 57 is kept both as its raw string and as the dictionary that
            // ConvertPurchaseTypes builds from that same string.
            if (pcPosMsg.hasField(57))
            {
                Result.PurchaseTypes = pcPosMsg.getString(57);
                Result.PurchaseTypesDictionary = DALLEVO.PcPos.Infrastructure.Common.ConvertPurchaseTypes(pcPosMsg.getString(57));
            }

            if (pcPosMsg.hasField(58)) Result.ChargePin = pcPosMsg.getString(58);
            if (pcPosMsg.hasField(59)) Result.ChargeSerial = pcPosMsg.getString(59);
            // Field 60 fills one of two properties depending on the processing code. With field 3
            // present and ending in "0003" it is stored as CardNumberHash_Sha2, otherwise as
            // ChargeEmergencyNumber. The hasField(3) test comes first so EndsWith only runs when
            // field 3 is present.
            if (pcPosMsg.hasField(60))
            {
                if ((pcPosMsg.hasField(3)) && (pcPosMsg.getString(3).EndsWith("0003")))
                {
                    Result.CardNumberHash_Sha2 = pcPosMsg.getString(60);                    
                }
                else {                        
                        Result.ChargeEmergencyNumber = pcPosMsg.getString(60);                    
                    }                        
            }
            // Field 61 holds a dash-separated list of decimal byte values; for example, "12-200-7"
            // becomes the three bytes 12, 200 and 7. These bytes are decrypted with ppk and read
            // as ASCII. The result is stored as CardNumberPlain only if some "pan" entry in the
            // application settings matches it; otherwise CardNumberPlain stays unset.
            if (pcPosMsg.hasField(61))
            {
                byte[] ppk = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }; // key placeholder
                int i = 0;
                string CardNo_Length_TrackNo = pcPosMsg.getString(61);
                string[] ToArray = CardNo_Length_TrackNo.Split('-');
                // The ciphered array gets one slot per dash-separated token, so its length equals
                // the token count.
                byte[] ciphered = new byte[ToArray.Length];
                byte[] systemKey = new byte[ToArray.Length];
                // Each token must parse as a byte from 0 to 255. byte.Parse throws on anything
                // else, and because this loop sits outside the try below, that exception leaves
                // the method.
                foreach (string d in ToArray)
                {
                    ciphered[i++] = byte.Parse(d);
                }
                // The same ppk is passed to Common.Decryption for every settings entry below, so a
                // match needs both the field value and the entry to decrypt with that one key.
                string decripted = Encoding.ASCII.GetString(DALLEVO.PcPos.Infrastructure.Common.Decryption(ciphered, ppk));
                bool isTrackFound = false;

                #region Find Correct Key Alternative Approach
                // Scans every application setting. Key names are lowercased before the prefix
                // test, so "PAN1" and "pan1" both qualify. The scan stops at the first entry that
                // matches.
                foreach (var singleKeyName in ConfigurationManager.AppSettings.AllKeys)
                {
                    if (singleKeyName.ToString().ToLower().StartsWith("pan") == true )
                    {
                        // Any failure inside one entry is swallowed, and the scan moves on to the
                        // next key. Examples are a value that is not a byte list, fewer than three
                        // decrypted parts, or an offset past the end of the field value.
                        try
                        {
                            // Each qualifying value is a dash-separated byte list, decrypted like
                            // field 61 and then split on dashes. Part 0 goes into CardNumber, part
                            // 1 is an integer offset and part 2 holds track text that may end in
                            // NUL characters.
                            var singleKeyValue = ConfigurationManager.AppSettings[singleKeyName.ToString()];
                            String[] values = singleKeyValue.Split('-');

                            // Convert.ToByte throws for a token outside 0 to 255 or not numeric,
                            // which the catch turns into skipping this entry.
                            byte[] byteValues = values.Select(s => Convert.ToByte(s)).ToArray();
                            String[] result = Encoding.ASCII.GetString(Common.Decryption(byteValues, ppk)).Split('-');
                            int Temp_LenghtOfCardNo = 0;
                            string CardNumber = result[0];
                            // TryParse leaves the offset at 0 when part 1 is not an integer, so
                            // the comparison then starts at the beginning of the decrypted field
                            // value.
                            int.TryParse(result[1], out Temp_LenghtOfCardNo);
                            string Track = result[2];
                            // Only the text before the first NUL is compared, which drops trailing
                            // NUL padding left by decryption.
                            String[] s_temp = Track.Split('\0');
                            // Compares the decrypted field value, starting at index
                            // Temp_LenghtOfCardNo and running for the length of the track text,
                            // against that text; a result of 0 means equal. Example: a value of
                            // "ABCDEFXYZ", offset 6 and track "XYZ" followed by NULs compares
                            // "XYZ" with "XYZ" and matches. An offset beyond the value's length
                            // throws ArgumentOutOfRangeException.
                            if (string.Compare(decripted, Temp_LenghtOfCardNo, s_temp[0], 0, s_temp[0].Length) == 0)
                            {
                                // The whole decrypted field value is stored, not the CardNumber
                                // part of the settings entry. The break ends the scan so later
                                // keys cannot overwrite it.
                                Result.CardNumberPlain = decripted;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                #endregion

            }
            // Fields 62 and 63 are copied unchanged into CardNumberMask and CardNumberHash_Sha1,
            // completing the result.
            if (pcPosMsg.hasField(62)) Result.CardNumberMask = pcPosMsg.getString(62);
            if (pcPosMsg.hasField(63)) Result.CardNumberHash_Sha1 = pcPosMsg.getString(63);
            //-------------------------
            return Result;
        }
        /// <summary>
        /// Gets or sets the decode buffer.
        /// </summary>
        public byte[] DecodeBuffer2 { get; set; }
    }
}
