namespace GarveDor.Helpers
{
    // The names of a device's ports.
    public class PortLabels
    {
        public PortLabels(string serialNumber)
        {
        }

        /// <summary>
        /// Depends only on the letter, e.g. "A" gives "Port A".
        /// </summary>
        public string Name(string portLetter) => "Port " + portLetter;
    }
}
