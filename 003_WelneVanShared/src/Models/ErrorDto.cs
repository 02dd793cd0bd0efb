using Newtonsoft.Json;
using System.Xml;

namespace WelneVanShared.Models;

[JsonObject(Title = "Error")]
public class ErrorDto
{
  public ErrorDto(string info)
  {
    this.Info = info;
  }
  /// <summary>
  /// pole info
  /// </summary>
  [JsonProperty(PropertyName = "Info")]
  public string Info { get; set; }

  /// <summary>
  /// Parses Info as XML on every read and returns a new document each time; any Info that is not
  /// well-formed XML makes the getter throw; JSON serialization of the DTO leaves it out.
  /// </summary>
  [JsonIgnore]
  public XmlDocument getXmlDoc
  {
    get
    {
      XmlDocument result = new ();
      result.LoadXml(this.Info);
      return result;
    }
  }
}
