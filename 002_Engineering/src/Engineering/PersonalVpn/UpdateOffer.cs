/*
 * Reads a JSON update manifest, picks out the one Windows personal-vpn package row, and checks
 * that row's version, file name, hash and size. It returns an offer only when that version is
 * newer than the installed one. Versions are compared as numbers in three dotted parts. Bad input
 * throws FormatException carrying a code string, while a null result just means nothing newer. Key
 * ties a deferral to one exact build, which Deferred checks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Engineering.PersonalVpn
{
    sealed class UpdateOffer
    {
        internal const string ManifestUrl = "https://updates.example/downloads/manifest.json";
        internal string Version, File, Sha256;
        internal long Bytes;
        /// <summary>
        /// Joining version and hash means a rebuilt package with the same version but a new hash
        /// gets a different key, so an earlier deferral no longer matches it.
        /// </summary>
        internal string Key
        {
            get { return Version + ":" + Sha256; }
        }
        internal string DownloadUrl
        {
            get { return "https://updates.example/downloads/" + File; }
        }
        /// <summary>
        /// Each part must be 0 to 9999 with no leading zero, so int.Parse cannot overflow. For
        /// example "1.10.0" gives {1,10,0}, while "01.2.3", "1.2" or null (read as "") throw.
        /// </summary>
        internal static int[] VersionParts(string value)
        {
            if (!Regex.IsMatch(value ?? "", "^(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})$")) throw new FormatException("UPDATE_VERSION");
            string[] p = value.Split('.');
            return new[] { int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]) };
        }
        /// <summary>
        /// Compares part by part as numbers, so "1.10.0" against "1.9.5" is positive (10 &gt; 9),
        /// where a plain string compare would say the opposite. Both inputs must be valid or it
        /// throws.
        /// </summary>
        internal static int Compare(string a, string b)
        {
            int[] x = VersionParts(a), y = VersionParts(b);
            for (int i = 0; i < 3; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }
        internal static UpdateOffer Parse(string json, string installed)
        {
            // Checks the installed version first, so a bad installed value fails before any
            // manifest work.
            VersionParts(installed);
            if (json == null || json.Length > 64 * 1024) throw new FormatException("UPDATE_MANIFEST_SIZE");
            Dictionary<string, object> m = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 }.DeserializeObject(json) as Dictionary<string, object>;
            if (m == null || !m.ContainsKey("files")) throw new FormatException("UPDATE_MANIFEST");
            object[] files = m["files"] as object[];
            if (files == null || files.Length > 32) throw new FormatException("UPDATE_FILES");
            UpdateOffer found = null;
            foreach (object o in files)
            {
                Dictionary<string, object> r = o as Dictionary<string, object>;
                if (r == null) throw new FormatException("UPDATE_ROW");
                if (Text(r, "kind") != "personal-vpn" || Text(r, "platform") != "windows") continue;
                // A second matching row rejects the whole manifest instead of choosing one of
                // them.
                if (found != null) throw new FormatException("UPDATE_DUPLICATE_PLATFORM");
                string v = Text(r, "version"), f = Text(r, "file"), h = Text(r, "sha256"); object b;
                VersionParts(v);
                // The file name must equal the name built from the version, so version "2.3.1"
                // requires "EngineeringPersonalVPN-windows-2.3.1.zip". The hash must be 64
                // lowercase hex characters, and bytes must be an integral JSON number, so a quoted
                // or fractional size fails.
                if (f != "EngineeringPersonalVPN-windows-" + v + ".zip" || !Regex.IsMatch(h, "^[a-f0-9]{64}$") || !r.TryGetValue("bytes", out b) || !(b is int || b is long)) throw new FormatException("UPDATE_PACKAGE");
                long n = Convert.ToInt64(b);
                // The allowed size runs from 1 byte to 220 MiB (230,686,720 bytes).
                if (n < 1 || n > 220L * 1024 * 1024) throw new FormatException("UPDATE_PACKAGE_SIZE");
                found = new UpdateOffer { Version = v, File = f, Sha256 = h, Bytes = n };
            }
            if (found == null) throw new FormatException("UPDATE_EMPLOYEE_MISSING");
            // An equal or older version is not an error; it returns null.
            return Compare(found.Version, installed) > 0 ? found : null;
        }
        /// <summary>
        /// A missing or non-string value reads as "", which then fails the kind, platform, version
        /// and hash checks.
        /// </summary>
        static string Text(Dictionary<string, object> row, string key)
        {
            object v;
            return row.TryGetValue(key, out v) && v is string ? (string)v : "";
        }
        /// <summary>
        /// Returns true only when the offer's Key matches the stored key and the deadline lies
        /// ahead by at most 12 hours (43,200,000 ms, so times are in milliseconds). With now=0 and
        /// until=13 h it returns false, and the offer shows again.
        /// </summary>
        internal static bool Deferred(UpdateOffer offer, string key, long until, long now)
        {
            // Session deferrals are capped short so a restart can never hide the
            // next version for days even if a legacy caller computes a long span.
            return offer != null && offer.Key == key && until > now && (until - now) <= 12L * 60 * 60 * 1000;
        }
    }

}
