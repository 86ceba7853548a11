/*
 * Fixed GUIDs by which Visual Studio identifies the package, its command set and two
 * editor-factory and editor pairs. Changing any value breaks the link to whatever was registered
 * under the old GUID.
 */
using System;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    class GuidList
    {
        public static readonly Guid guidMemProfilerVSPackagePkg = new Guid("{EC0E1DAD-7A4C-4CCE-AB78-9A9F56FE4B43}");
        public static readonly Guid guidMemProfilerVSPackageCmdSet = new Guid("{7E0B03F9-66C3-40CD-B8AB-17C37849B355}");

        public static readonly Guid guidEditorFactory = new Guid("{1C42B1DD-B7C3-4FC4-A89C-3620B89F7A35}");
        public static readonly Guid guidEditor = new Guid("{20EFEBDF-F6F7-4274-A976-8DA37245D4F4}");

        public static readonly Guid guidProjectEditorFactory = new Guid("{3020F44A-8468-4FE3-9645-23CE6D4CB399}");
        public static readonly Guid guidProjectEditor = new Guid("{C6C0D3F4-CFE9-44E3-8194-5B332C61A7FF}");
    }
}
