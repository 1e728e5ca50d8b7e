/*
 * Picks the token, domain and isBeta marker for one of three environments (live, beta or demo)
 * from an optional test.txt beside the executable. When the file is missing or holds anything
 * else, the live settings are used.
 */
using System;

namespace _a._LoginApi
{
    public class _API
    {
        public string CASHSolutionVer = "CASHSolutionVer:2.0.5";

        public string Token { get; set; }
        public string Domain { get; set; }
        public string isBeta { get; set; }

        public static _API Get()
        {
            _API doc = new _API();
            string AppType = "live";
            string testFile = AppDomain.CurrentDomain.BaseDirectory + "/test.txt";
            if (System.IO.File.Exists(testFile))
            {
                // The whole file must equal the name exactly, so a file holding "beta" followed by
                // a line break fails the check below and falls back to live.
                AppType = System.IO.File.ReadAllText(testFile);
                if (AppType != "live" && AppType != "beta" && AppType != "demo")
                    AppType = "live";
            }
            // AppType is always one of the three names by this point, so exactly one case runs.
            switch (AppType)
            {
                case "beta":
                    doc.Token = "YOUR_BETA_TOKEN";
                    doc.Domain = "beta.vendor-app.example";
                    // isBeta is a string holding "true", "test" or "false", not a bool.
                    doc.isBeta = "true";
                    break;
                case "demo":
                    doc.Token = "YOUR_DEMO_TOKEN";                    
                    doc.Domain = "demoapi.vendor-app.example";
                    doc.isBeta = "test";
                    break;
                case "live":
                    doc.Token = "YOUR_LIVE_TOKEN";
                    doc.Domain = "api.vendor-app.example";
                    doc.isBeta = "false";
                    break;
            }
            return doc;
        }

        
    }
}
