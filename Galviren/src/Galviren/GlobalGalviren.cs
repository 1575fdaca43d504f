using Sarah;

namespace Galviren
{
    /// <summary>
    /// Sarah.GlobalSarah under the Galviren name.
    /// </summary>
    public class GlobalGalviren : GlobalSarah
    {
        private GlobalGalviren()
        {
        }

        public static SarahGlobalEvents GalvirenEvents => SarahEvents;
    }

    /// <summary>
    /// Sarah.SarahGlobalEvents under the Galviren name (its event args: GalvirenGlobalEvents.InitServerArgs, ...).
    /// </summary>
    public class GalvirenGlobalEvents : SarahGlobalEvents
    {
        private GalvirenGlobalEvents()
        {
        }
    }
}
