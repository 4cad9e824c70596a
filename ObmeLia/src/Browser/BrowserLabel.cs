/*
 * Maps a browser process name to a fixed label string, with one label for each recognised browser
 * and one for anything else. Each static property builds a new instance on every read, and the
 * class defines no equality of its own, so compare labels through Value rather than by reference.
 */
namespace ObmeLia.Browser
{
    public class BrowserLabel
    {
        private BrowserLabel(string value)
        {
            Value = value;
        }
        public string Value { get; private set; }

        public static BrowserLabel Chrome
        {
            get
            {
                return new BrowserLabel("chrome_linux");
            }
        }

        public static BrowserLabel EdgeChromium
        {
            get
            {
                return new BrowserLabel("edge_chromium_linux");
            }
        }

        public static BrowserLabel Firefox
        {
            get
            {
                return new BrowserLabel("firefox_linux");
            }
        }

        public static BrowserLabel Opera
        {
            get
            {
                return new BrowserLabel("opera_linux");
            }
        }

        public static BrowserLabel Unknown
        {
            get
            {
                return new BrowserLabel("unknown_browser");
            }
        }

        public static BrowserLabel FromProcessName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Unknown;
            }

            // Cases are tried in order and the first substring hit wins; e.g. "Google-Chrome"
            // lowers to "google-chrome", contains "chrome" and yields Chrome, while a name
            // matching none of the four falls through to Unknown.
            switch (name.ToLower())
            {
                case string s when s.Contains("chrome"):
                    return Chrome;
                case string s when s.Contains("firefox"):
                    return Firefox;
                case string s when s.Contains("opera"):
                    return Opera;
                case string s when s.Contains("msedge"):
                    return EdgeChromium;
            }

            return Unknown;
        }
    }
}
