// Stand-in for the settings worker's type library: the interface that SynoLio holds only through
// pointers, and the ids that the COM elevation moniker names. The ids are this stand-in's own.
using System;

namespace SettingsWorkerLib
{
    internal struct ISettingsWorker
    {
    }

    internal static class SettingsWorkerIds
    {   internal const string CLSID_SettingsWorker = "{49d2029d-4b72-4abf-9ca0-1314738af3c9}";
        internal static readonly Guid IID_ISettingsWorker = new Guid("36bf6d84-c083-41ba-8db6-b56522605df4");
    }
}
