using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    /// <summary>
    /// Extension helpers that map System.Management property data onto .NET types and values. They
    /// run on Windows only.
    /// </summary>
    public static class CimConverter
    {
        /// <summary>
        /// Helps to convert WMI System.Management types into System types.
        /// For performance there is no simple but slow reflection based solution easy to reach.
        /// </summary>
        private static readonly IDictionary<CimType, Type> dictWMI2NET;

        /// <summary>
        /// Serves all types for conversion.
        /// </summary>
        static CimConverter()
        {
            // This type cannot be initialised off Windows. The first use there throws a
            // TypeInitializationException that wraps this error.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException();
            }
            // Real32 and Real64 both map to Decimal, not float or double. A CimType missing from
            // this table makes the lookup below throw KeyNotFoundException.
            var alTypes =
               new Dictionary<CimType, Type>
               {
                    { CimType.Boolean,   typeof(Boolean) },
                    { CimType.Char16,    typeof(String) },
                    { CimType.DateTime,  typeof(DateTime) },
                    { CimType.Object,    typeof(Object) },
                    { CimType.Real32,    typeof(Decimal) },
                    { CimType.Real64,    typeof(Decimal) },
                    { CimType.Reference, typeof(Object) },
                    { CimType.SInt16,    typeof(Int16) },
                    { CimType.SInt32,    typeof(Int32) },
                    { CimType.SInt64,    typeof(Int64) },
                    { CimType.SInt8,     typeof(SByte) },
                    { CimType.String,    typeof(String) },
                    { CimType.UInt8    , typeof(Byte) },
                    { CimType.UInt16   , typeof(UInt16) },
                    { CimType.UInt32   , typeof(UInt32) },
                    { CimType.UInt64   , typeof(UInt64) }
                   };
            dictWMI2NET = alTypes;
        }

        /// <summary>
        /// Converts the raw CIM Type into the System Type.
        /// </summary>
        /// <param name="thiz"></param>
        /// <returns></returns>
        public static Type Cim2SystemType(this PropertyData thiz)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException();
            }
            // This lookup throws for any CIM type that is not in the table.
            var dtract = dictWMI2NET[thiz.Type];
            // If the value is an array, return the matching array type.
            if (thiz.IsArray)
            {
                // For example, a UInt32 array property maps to UInt32[].
                dtract = dtract.MakeArrayType();
            }
            return dtract;
        }

        /// <summary>
        /// Converts the raw CIM Type into the System Type.
        /// </summary>
        /// <param name="thiz"></param>
        /// <returns></returns>
        public static object Cim2SystemValue(this PropertyData thiz)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException();
            }
            var drrct = thiz.Cim2SystemType();
            // DateTime is handled before the null checks. A null date becomes DateTime.MinValue
            // instead of null.
            if (thiz.Type == CimType.DateTime)
            {
                return thiz.Value != null ? CimConverter.ParseCIM_DATETIME(thiz.Value.ToString()) : DateTime.MinValue;
            }
            // Casting NULL records types is not possible in dynamic way, for that exceptions!
            if (thiz.Value == null)
            {
                // Null numeric values become the boxed int 0, not a value of the property's own
                // type.
                if (thiz.Type == CimType.UInt16 || thiz.Type == CimType.UInt32 ||
                    thiz.Type == CimType.UInt64 || thiz.Type == CimType.SInt16 ||
                    thiz.Type == CimType.SInt32 || thiz.Type == CimType.SInt64)
                {
                    return 0;
                }
                else if (thiz.Type == CimType.String)
                {
                    // A null string becomes an empty string.
                    return String.Empty;
                }
                else
                    // Other value types get their default value, reference types null.
                    return drrct.IsValueType ? Activator.CreateInstance(drrct) : null;
            }
            return Convert.ChangeType(thiz.Value, drrct);
        }

        /// <summary>
        /// The DateTime.Parse() method cannot parse the CIM DateTime replacement.
        /// </summary>
        /// <param name="dtmfDT"></param>
        /// <returns></returns>
        public static DateTime ParseCIM_DATETIME(String dtmfDT)
        {
            if (dtmfDT != null && dtmfDT.IndexOf('.') == -1)
            {
                throw new Exception(string.Format("The passed DateTime string {0} is not CIM compatible!", dtmfDT));
            }
            // The first 21 characters hold "yyyyMMddHHmmss.ffffff". For example,
            // "20240101120000.000000+060" parses as 2024-01-01 12:00:00. Strings shorter than 25
            // characters throw here.
            var strPTR = dtmfDT.Substring(0, 21);
            var intPTR = dtmfDT.Substring(21, 4);
            // The time-zone offset after the first 21 characters is not applied. The result is the
            // wall-clock time with an unspecified Kind.
            var dtdrd = DateTime.ParseExact(strPTR, "yyyyMMddHHmmss.ffffff", null);
            return dtdrd;
        }
    }
}
