/*
 * Data contracts for the JSON manifest, each field mapped to a camelCase key through its
 * DataMember name. The root AppManifest holds a version, a check asset, runtime settings and
 * separate lists of DLLs, runtimes, software, game and Steam dependencies and extra resources.
 * Runtime and component items share CheckInfo, which carries a CheckKind plus the strings that
 * check uses. Fields have no initializers, so any key absent from the JSON leaves strings, arrays
 * and lists null and numbers zero or false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DllFix.Core
{
    [DataContract]
    public class AppManifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "checkAsset")] public CheckAsset CheckAsset;
        [DataMember(Name = "runtime")] public RuntimeManifest Runtime;
        [DataMember(Name = "dlls")] public List<DllManifestItem> Dlls;
        [DataMember(Name = "runtimes")] public List<RuntimeManifestItem> Runtimes;
        [DataMember(Name = "software")] public List<ComponentManifestItem> Software;
        [DataMember(Name = "gameDependencies")] public List<ComponentManifestItem> GameDependencies;
        [DataMember(Name = "steamDependencies")] public List<ComponentManifestItem> SteamDependencies;
        [DataMember(Name = "extraResources")] public List<ExtraResourceItem> ExtraResources;
    }

    [DataContract]
    public class CheckAsset
    {
        [DataMember(Name = "asset")] public string Asset;
        [DataMember(Name = "kind")] public string Kind;
        [DataMember(Name = "command")] public string Command;
    }

    [DataContract]
    public class RuntimeManifest
    {
        [DataMember(Name = "group")] public string Group;
        [DataMember(Name = "customGroup")] public string CustomGroup;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "root")] public string Root;
        /// <summary>
        /// Kept as a string rather than a bool, so whatever text the manifest holds is passed
        /// through unchanged.
        /// </summary>
        [DataMember(Name = "ready")] public string Ready;
    }

    [DataContract]
    public class DllManifestItem
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "asset")] public string Asset;
        [DataMember(Name = "target")] public string Target;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "arch")] public string Arch;
        /// <summary>
        /// An item with no priority key reads as 0, which is indistinguishable from an explicit 0.
        /// </summary>
        [DataMember(Name = "priority")] public int Priority;
    }

    [DataContract]
    public class RuntimeManifestItem
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "product")] public string Product;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "arch")] public string Arch;
        [DataMember(Name = "asset")] public string Asset;
        [DataMember(Name = "kind")] public string Kind;
        /// <summary>
        /// An array with one element per argument; components carry the same kind of data under
        /// SilentArgs.
        /// </summary>
        [DataMember(Name = "silent")] public string[] Silent;
        [DataMember(Name = "check")] public CheckInfo Check;
    }

    [DataContract]
    public class ComponentManifestItem
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "category")] public string Category;
        [DataMember(Name = "vendor")] public string Vendor;
        /// <summary>
        /// Unlike RuntimeManifestItem.Kind, which is free text, this is the ItemKind enum, so the
        /// manifest must give its number: 0, 1 or 2.
        /// </summary>
        [DataMember(Name = "kind")] public ItemKind Kind;
        [DataMember(Name = "asset")] public string Asset;
        [DataMember(Name = "localFile")] public string LocalFile;
        [DataMember(Name = "source")] public string Source;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "portableTarget")] public string PortableTarget;
        [DataMember(Name = "recommended")] public bool Recommended;
        [DataMember(Name = "check")] public CheckInfo Check;
        [DataMember(Name = "silentArgs")] public string[] SilentArgs;
    }

    [DataContract]
    public class CheckInfo
    {
        [DataMember(Name = "kind")] public CheckKind Kind;
        [DataMember(Name = "value")] public string Value;
        /// <summary>
        /// Value64 and Value32 sit beside Value, so a check can hold one value per architecture as
        /// well as a common one.
        /// </summary>
        [DataMember(Name = "value64")] public string Value64;
        [DataMember(Name = "value32")] public string Value32;
        [DataMember(Name = "commonDir")] public string CommonDir;
    }

    [DataContract]
    public class ExtraResourceItem
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "asset")] public string Asset;
        /// <summary>
        /// A long, so sizes above 2 GB still fit.
        /// </summary>
        [DataMember(Name = "size")] public long Size;
    }

    /// <summary>
    /// String constants for ExtraResourceItem.Type; since Type is a plain string, values outside
    /// these four are not rejected here.
    /// </summary>
    public static class ExtraResourceType
    {
        public const string Icon = "icon";
        public const string Poster = "poster";
        public const string Image = "image";
        public const string Video = "video";
    }
}
