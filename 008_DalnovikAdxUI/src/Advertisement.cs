/*
 * Reads an optional advertisement from a ProductAd.ini file in the folder of the assembly that
 * holds ExecutionController. The first line is the message, the second a URL, and any further
 * lines become help text. GetAdvertisement returns null when the file is absent, has fewer than
 * two lines, cannot be read, or has a second line that is not a valid URI.
 */
using System;
using System.IO;

namespace Dalnovik.Adx.UI
{
    class Advertisement
    {
        public string Message { get; private set; }
        public string Help { get; private set; }
        public Uri Url { get; private set; }

        public static Advertisement GetAdvertisement()
        {
            var advertisement = new Advertisement();

            var dllDir = Path.GetDirectoryName(typeof(ExecutionController).Assembly.Location);

            var adIniPath = Path.Combine(dllDir, "ProductAd.ini");
            if (File.Exists(adIniPath))
            {
                try
                {
                    var lines = File.ReadAllLines(adIniPath);
                    if (lines.Length >= 2)
                    {
                        advertisement.Message = lines[0];
                        advertisement.Url = new Uri(lines[1]);
                        if (lines.Length > 2)
                        {
                            advertisement.Help = String.Join("\n", lines, 2, lines.Length - 2);
                        }

                        return advertisement;
                    }
                }
                catch (IOException)
                { /* no-op */}
                catch (UriFormatException)
                { /* no-op */}
            }
            return null;
        }
    }
}
