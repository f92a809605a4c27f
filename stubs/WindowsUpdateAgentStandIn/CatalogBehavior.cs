// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// Install behaviour of an update: its RebootBehavior (NeverReboots, AlwaysRequiresReboot,
    /// CanRequestReboot), Impact (Normal, Minor, RequiresExclusiveHandling) and
    /// CanRequestUserInput attributes.
    /// </summary>
    internal class CatalogBehavior : IInstallationBehavior
    {
        private readonly XElement _element;

        public CatalogBehavior(XElement element)
        {
            _element = element;
        }

        public bool CanRequestUserInput
        {
            get { return (bool?)_element.Attribute("CanRequestUserInput") ?? false; }
        }

        public InstallationImpact Impact
        {
            get { return (InstallationImpact)Enum.Parse(typeof(InstallationImpact), "ii" + ((string)_element.Attribute("Impact") ?? "Normal"), true); }
        }

        public InstallationRebootBehavior RebootBehavior
        {
            get { return (InstallationRebootBehavior)Enum.Parse(typeof(InstallationRebootBehavior), "irb" + ((string)_element.Attribute("RebootBehavior") ?? "NeverReboots"), true); }
        }
    }
}
