/*
 * Carries the values read from the update manifest; CheckInterval already holds milliseconds when
 * ManifestLoader fills it.
 */
using System.Xml.Serialization;

namespace TurnItOffNowUpdaterService.Models {
public class UpdateManifest {
    public string Version { get; set; }
    public int CheckInterval { get; set; }
    public string BaseUri { get; set; }
    public string Payload { get; set; }
    public string SecurityToken { get; set; }
}
}
