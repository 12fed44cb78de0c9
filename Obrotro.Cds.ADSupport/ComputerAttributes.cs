namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// The directory attributes of a computer account.
    /// </summary>
    public class ComputerAttributes
    {
        public string Dns { get; set; }

        public string SamAccountName { get; set; }

        public string[] Spns { get; set; }
    }
}
