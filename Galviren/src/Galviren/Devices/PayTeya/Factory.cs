namespace Galviren.Devices.PayTeya
{
    public class Factory
    {
        /// <summary>
        /// The Teya terminal's config is the app's own (Wrap.Devices.PayAeya.ConfigPayAeya, made by the
        /// setup wizard), and the family has no driver here: nothing to answer.
        /// </summary>
        public static void Init()
        {
        }
    }
}
