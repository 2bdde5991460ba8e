/*
 * Holds one parsed comparison rule: an alias, a threshold kept as text, an error level, and a
 * comparison kind that setOperatorType fills in from a symbol or word read out of XML.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using System.Data.SqlClient;

using System.Management;

using Microsoft.Win32;


namespace SMPDiag
{
    internal class Operator
    {
        public string alias = string.Empty;
        public eOperatorType type = eOperatorType.eNone;
        public eAutoErrorLevel errorlevel = eAutoErrorLevel.eNone;
        public string threshold = string.Empty;

        /// <summary>
        /// Lower-cases the input before matching, so "&gt;=", "GreaterThanOrEqual" and
        /// "greaterthanorequal" all give eGreaterThanOrEqual. A null string throws before any match
        /// is tried.
        /// </summary>
        internal void setOperatorType (string operatorString)
        {
            switch (operatorString.ToLower ())
            {
                case ">":
                case "greaterthan":
                    type = eOperatorType.eGreaterThan;
                    break;
                case ">=":
                case "greaterthanorequal":
                    type = eOperatorType.eGreaterThanOrEqual;
                    break;
                case "<":
                case "lessthan":
                    type = eOperatorType.eLessThan;
                    break;
                case "<=":
                case "lessthanorequal":
                    type = eOperatorType.eLessThanOrEqual;
                    break;
                case "=":
                case "==":
                case "equal":
                    type = eOperatorType.eEqual;
                    break;
                case "!=":
                case "<>":
                case "notequal":
                    type = eOperatorType.eNotEqual;
                    break;

                // An unrecognised string resets type to eNone before throwing, so a caller that
                // catches the error sees no leftover kind from an earlier call.
                default:
                    type = eOperatorType.eNone;
                    throw (new Exception(string.Format("Unable to parse operator from xml: \"{0}\"",operatorString)));
            }
        }
    }
}
