namespace Galviren.Properties
{
    /// <summary>
    /// Sarah.Properties.Resources under the Galviren name.
    /// </summary>
    public class Resources : Sarah.Properties.Resources
    {
        private Resources()
        {
        }
    }
}
