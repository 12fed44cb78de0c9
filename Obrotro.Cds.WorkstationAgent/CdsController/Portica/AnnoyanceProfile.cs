namespace Obrotro.Cds.CdsController.Portica
{
    using System;
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// The licence reminder the controller asks for in a ValidateReply's
    /// LicensingResult/AnnoyanceProfile text, in the form
    /// &lt;AnnoyanceProfile IsLogOn="true" IsPeriodic="true" Interval="3600000"&gt;
    /// &lt;WindowTitle&gt;...&lt;/WindowTitle&gt;&lt;Message&gt;...&lt;/Message&gt;&lt;/AnnoyanceProfile&gt;.
    /// Interval is in milliseconds; a missing attribute is false or 0.
    /// </summary>
    public class AnnoyanceProfile : IDisposable
    {
        /// <summary>
        /// Parses the profile; with strict, a missing title or message throws FormatException,
        /// otherwise it is empty.
        /// </summary>
        public AnnoyanceProfile(string profileXml, bool strict)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(profileXml);
            XmlElement root = doc.DocumentElement;

            IsLogOn = Flag(root, "IsLogOn");
            IsPeriodic = Flag(root, "IsPeriodic");
            Interval = root.HasAttribute("Interval") ? int.Parse(root.GetAttribute("Interval"), CultureInfo.InvariantCulture) : 0;
            WindowTitle = Text(root, "WindowTitle", strict);
            Message = Text(root, "Message", strict);
        }

        public bool IsLogOn { get; private set; }

        public bool IsPeriodic { get; private set; }

        public int Interval { get; private set; }

        public string WindowTitle { get; private set; }

        public string Message { get; private set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "LogOn {0}, Periodic {1}, Interval {2} ms", IsLogOn, IsPeriodic, Interval);
        }

        public void Dispose()
        {
            WindowTitle = null;
            Message = null;
        }

        private static bool Flag(XmlElement root, string name)
        {
            return root.HasAttribute(name) && XmlConvert.ToBoolean(root.GetAttribute(name));
        }

        private static string Text(XmlElement root, string name, bool strict)
        {
            XmlElement element = root[name];
            if (element == null && strict)
            {
                throw new FormatException("Annoyance profile has no " + name);
            }
            return element == null ? string.Empty : element.InnerText;
        }
    }
}
