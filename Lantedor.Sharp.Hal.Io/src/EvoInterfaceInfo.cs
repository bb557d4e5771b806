/*
 * Keeps one shared EvoInterfaceInfoClass record in static fields, which SetEvoInterfaceInfo
 * replaces and GetEvoInterfaceInfo hands out with a status code. SerializeInfo and DeserializeInfo
 * turn the record into a comma-separated string and back. They pair values with fields by their
 * position in the order reflection returns the fields, so both sides need the same field layout.
 */
using System;
using System.Reflection;

namespace Lantedor.Sharp.Hal.Io
{
    public class EvoInterfaceInfoClass
    {
        public string Name;
        public string WmiInfoVersion;
        public string LprPcbVersion;
        public string CtxPcbVersion;
        public string LprCmosVersion;
        public string CtxCmosVersion;
        public bool WrongCtxConnected;
        public bool WrongLprConnected;
        public bool CamsPowerOn;
        public bool PcbInfoIsValid;
        public bool LprCmosInfoIsValid;
        public bool CtxCmosInfoIsValid;
    }

    public class EvoInterfaceInfo
    {
        public const string ClientVersion = "1.0.0";

        /// <summary>
        /// Starts as an empty record whose WmiInfoVersion is null, so GetEvoInterfaceInfo reports
        /// -1 until a record carrying ClientVersion is set.
        /// </summary>
        static EvoInterfaceInfoClass s_evoInterfaceInfo = new EvoInterfaceInfoClass();
        static bool s_evoInterfaceInfoUpdated = false;

        public static bool SetEvoInterfaceInfo(EvoInterfaceInfoClass evoInterfaceInfo)
        {
            if (evoInterfaceInfo != null)
            {
                s_evoInterfaceInfoUpdated = true;
                s_evoInterfaceInfo = evoInterfaceInfo;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The out value is the stored record in every case. The version check comes first and
        /// gives -1 on mismatch; a match without a prior successful Set gives -2, and anything else
        /// gives 1.
        /// </summary>
        public static int GetEvoInterfaceInfo(out EvoInterfaceInfoClass evoInterfaceInfo)
        {
            int ret = -4;
            evoInterfaceInfo = s_evoInterfaceInfo;

            if (evoInterfaceInfo.WmiInfoVersion != ClientVersion)
            {
                ret = -1;
            }
            else if (s_evoInterfaceInfoUpdated == false)
            {
                ret = -2;
            }
            else
            {
                ret = 1;
            }

            return ret;
        }

        public static string SerializeInfo(EvoInterfaceInfoClass evoInterfaceInfo)
        {
            string evoInterfaceInfoStr = "";

            foreach (FieldInfo fieldInfo in evoInterfaceInfo.GetType().GetFields())
            {
                // Each value is turned to text by concatenation, so a null string field leaves an
                // empty slot between commas.
                evoInterfaceInfoStr += fieldInfo.GetValue(evoInterfaceInfo) + ",";
            }

            // Drops the comma added after the last value, so "A,B," becomes "A,B".
            evoInterfaceInfoStr = evoInterfaceInfoStr.Remove(evoInterfaceInfoStr.Length - 1);
            return evoInterfaceInfoStr;
        }

        public static EvoInterfaceInfoClass DeserializeInfo(string evoInterfaceInfoStr)
        {
            string[] lprInfo = evoInterfaceInfoStr.Split(',');
            return DeserializeInfo(lprInfo);
        }

        public static EvoInterfaceInfoClass DeserializeInfo(string[] evoInterfaceInfoStr)
        {
            EvoInterfaceInfoClass evoInterfaceInfo = new EvoInterfaceInfoClass();
            FieldInfo[] evoInterfaceInfoFields = evoInterfaceInfo.GetType().GetFields();

            for (int i = 0; i < evoInterfaceInfoFields.Length; ++i)
            {
                try
                {
                    // A field keeps its default when its text fails to convert or has no slot in a
                    // shorter array; for example, "yes" for a bool field leaves it false.
                    evoInterfaceInfoFields[i].SetValue(evoInterfaceInfo, Convert.ChangeType(evoInterfaceInfoStr[i], evoInterfaceInfoFields[i].FieldType));
                }
                catch (Exception)
                {

                }
            }

            return evoInterfaceInfo;
        }

        /// <summary>
        /// Equals the number of values SerializeInfo writes.
        /// </summary>
        public static int GetEvoInterfaceInfoClassPropsCount()
        {
            return typeof(EvoInterfaceInfoClass).GetFields().Length;
        }
    }
}
