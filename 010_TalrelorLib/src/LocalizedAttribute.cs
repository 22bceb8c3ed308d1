/*
 * Defines LocalizedAttribute, which ties a property or field to a resource entry, optionally with
 * a resource base name and namespace given in one comma-separated string.
 */
using System;
using System.Windows.Forms;
using System.Management;
using System.Net.NetworkInformation;

using System.Drawing.Imaging;

using System.IO.Compression;

using System.Data.SqlClient;

using System.Resources;

namespace Talrelor.Lib{
    /// <summary>
    /// Specifies the LocalizedAttribute 
    /// </summary>
    [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field)]
    public class LocalizedAttribute : Attribute {
        /// <summary>
        /// Every constructor sets all three to non-null text, with empty meaning not given.
        /// </summary>
        internal readonly string MemberResID;
        internal readonly string BaseName;
        internal readonly string ResourceNamespace;

        public LocalizedAttribute() {
            this.MemberResID = string.Empty;
            this.BaseName = string.Empty;
            this.ResourceNamespace = string.Empty;
        }

        /// <summary>
        /// Example: "Title, Strings, App.Res" gives MemberResID Title, BaseName Strings and
        /// ResourceNamespace App.Res. With only two parts the namespace stays empty. A comma in the
        /// first position is not treated as a separator, so the whole text becomes MemberResID.
        /// </summary>
        public LocalizedAttribute(string memberResID) {
            if (memberResID.IndexOf(',') > 0){
                string[] values = memberResID.Split(new char[]{','});
                this.MemberResID = values[0].Trim();
                this.BaseName = values[1].Trim();
                this.ResourceNamespace = (values.Length > 2) ? values[2].Trim() : string.Empty;
            }
            else{
                this.MemberResID = memberResID;
                this.BaseName = string.Empty;
                this.ResourceNamespace = string.Empty;
            }
        }
    }

}
