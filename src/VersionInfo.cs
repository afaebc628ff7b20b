using System;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Resto.Front.Api.SellaRel;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle(VersionInfo.Title)]
[assembly: AssemblyDescription(VersionInfo.ProductDescription)]
[assembly: AssemblyConfiguration(VersionInfo.ProductConfiguration)]
[assembly: AssemblyCompany(VersionInfo.Company)]
[assembly: AssemblyProduct(VersionInfo.ProductName)]
[assembly: AssemblyCopyright(VersionInfo.Copyright)]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.21.0.0")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

namespace Resto.Front.Api.SellaRel
{
    /// <summary>
    /// Defines detailed version info
    /// </summary>
    public struct VersionInfo
    {
        /// <summary>
        /// These constants feed the assembly attributes above, so they must stay compile-time
        /// constants; attribute arguments cannot be static fields or computed values.
        /// </summary>
        public const string Title = "Resto.Front.Api.SellaRel";
        public const string Company = "braratro";
        public const string Copyright = "© , 2021";
        public const string ProductName = "Resto.Front.Api.SellaRel";
        public const string SpecialBuild = "";
        public const string ProductConfiguration = "";
        /// <summary>
        /// ProductCode is not used by any attribute here, so changing it leaves the assembly
        /// metadata unchanged.
        /// </summary>
        public const string ProductCode = "IP-20210501CALNOZA";
        public const string ProductUrl = "";
        public const string ProductEmail = "";
        public const string ProductVendor = "";
        public const string ProductDescription = "Plugin to integration CalnoZa meal voucher with braratro";
        /// <summary>
        /// VersionDB is kept as zero-padded text, "013", so any comparison against it is a string
        /// comparison, not a numeric one.
        /// </summary>
        public const string VersionDB = "013";
        
        /// <summary>
        /// Info about braratroFront
        /// </summary>
        public struct Product
        {
            /// <summary>
            /// Product and SDK file versions are two-part text such as "00.21", separate from the
            /// four-part AssemblyVersion above.
            /// </summary>
            public const string FileVersion = "00.21";
        }

        /// <summary>
        /// Info about Plugin SDK
        /// </summary>
        public struct SDK
        {
            public const string FileVersion = "06.171";
        }
    }
}
