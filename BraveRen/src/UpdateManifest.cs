/*
 * Turns a JSON update manifest into typed fields and defines the result shape of an update check.
 * FromJson reads the top-level object and matches keys without regard to case. For each field it
 * takes the first of several accepted names that is present, so snake_case, PascalCase and short
 * keys all work.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BraveRen
{
    public class UpdateManifest
    {
        public string Version { get; set; }
        public string KioskUrl { get; set; }
        public string RemoteUrl { get; set; }
        public string SetupUrl { get; set; }
        public string SetupSha256 { get; set; }
        public string MsiUrl { get; set; }
        public string MsiSha256 { get; set; }
        public string KioskSha256 { get; set; }
        public string RemoteSha256 { get; set; }
        public string ReleaseNotes { get; set; }

        public static UpdateManifest FromJson(string json)
        {
            var serializer = new JavaScriptSerializer();
            var root = serializer.Deserialize<Dictionary<string, object>>(json);
            // A JSON document that is just null yields null instead of a manifest.
            if (root == null) return null;

            // Copying into an OrdinalIgnoreCase dictionary lets "Version" or "VERSION" match
            // "version". If two keys differ only in case, the copy throws.
            var values = new Dictionary<string, object>(root, StringComparer.OrdinalIgnoreCase);

            Func<string[], string> read = keys =>
            {
                foreach (string key in keys)
                {
                    object value;
                    if (values.TryGetValue(key, out value))
                    {
                        // A key that is present with a null value ends the search and yields null.
                        // Numbers and booleans come back through ToString, so a version of 2 reads
                        // as "2".
                        return value == null ? null : value.ToString();
                    }
                }
                return null;
            };

            return new UpdateManifest
            {
                Version = read(new[] { "version" }),
                KioskUrl = read(new[] { "kiosk_url", "KioskUrl", "kiosk" }),
                RemoteUrl = read(new[] { "remote_url", "RemoteUrl", "remote" }),
                SetupUrl = read(new[] { "setup_url", "SetupUrl", "setup" }),
                SetupSha256 = read(new[] { "setup_sha256", "SetupSha256" }),
                MsiUrl = read(new[] { "msi_url", "MsiUrl", "msi" }),
                MsiSha256 = read(new[] { "msi_sha256", "MsiSha256" }),
                KioskSha256 = read(new[] { "kiosk_sha256", "KioskSha256" }),
                RemoteSha256 = read(new[] { "remote_sha256", "RemoteSha256" }),
                ReleaseNotes = read(new[] { "releaseNotes", "ReleaseNotes", "notes" })
            };
        }
    }

    public class UpdateCheckResult
    {
        public bool HasUpdate { get; set; }
        public string RemoteVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public string ReleaseNotes { get; set; }
        public string ErrorMessage { get; set; }
    }
}
