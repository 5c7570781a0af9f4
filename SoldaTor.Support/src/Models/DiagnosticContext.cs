/*
 * Serializable state for one diagnostic run: the chosen product, CAD platform and folders, the CAD
 * process, the install root with identity results, and runtime flags that later checks read.
 * DataMember Order fixes member order in serialized output, and the product defaults equal the Id
 * and Name of DiagnosticProfiles.Current.
 */
using SoldaTor.Support.Constants;
using SoldaTor.Support.Models;
using OpsTools.Models;

namespace SoldaTor.Support.Models;

[System.Runtime.Serialization.DataContract]
public sealed class DiagnosticContext {
    [System.Runtime.Serialization.DataMember(Order = 0)] public string ProductId { get; set; } = "lightningcad";
    [System.Runtime.Serialization.DataMember(Order = 1)] public string ProductName { get; set; } = "闪电围护";
    [System.Runtime.Serialization.DataMember(Order = 2)] public string PlatformId { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 3)] public string LibraryDirectory { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 4)] public string CadDirectory { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 5)] public CadProcessInfo? Process { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 6)] public bool CadRequested { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 7)] public string InstallRoot { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 8)] public string IdentitySource { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 9)] public string IdentityError { get; set; } = "";
    /// <summary>
    /// RuntimeEnvironmentService.CollectDotNet ORs the client result into this, so a true value
    /// stays true there.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Order = 10)] public bool RequiresFramework48 { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 11)] public bool UsesWebView2 { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 12)] public string CadName { get; set; } = "";
}
