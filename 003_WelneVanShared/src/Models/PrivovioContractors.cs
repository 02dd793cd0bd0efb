/*
 * Defines the JSON shapes for contractors, documents, warehouses and products, read with
 * Newtonsoft.Json. Each list wrapper pairs its items with an isError flag and an Error text. Two
 * converters let a list property accept either one JSON value or an array. PackageResultsConverter
 * is read-only and leaves writing to the default serializer, while SingleOrArrayConverter also
 * writes the list back as a plain array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelneVanShared.Models;

/// <summary>
/// Newtonsoft writes enums as their numbers unless configured otherwise, so these explicit values
/// are the ones exchanged, and renumbering changes the meaning of existing data.
/// </summary>
public enum DocumentTypes
{
  NONE = 0, PZ = 1, FZ = 2, PW = 3, RW = 4, INW = 5,
  WZ = 6, FS = 7, ZK = 8, ZD = 9, PC = 10, PA = 11,
  MM = 12, MW = 13, MP = 14, MMW = 15, MMP = 16, PWP = 17,
  PPR = 18, INI = 19, WPS = 20, WWU = 21
}

/// <summary>
/// Values are implicit, from NONE = 0 to INCOMPLETE = 4, so inserting a member shifts every later
/// number.
/// </summary>
public enum ContentDocumentType { NONE, NEW, EDIT, COMPLETE, INCOMPLETE }

public class PrivovioContractors
{
  public bool isError { get; set; } = false;
  public string? Error { get; set; }
  public List<PrivovioContractor> PrivovioContractorItems { get; set; } = new List<PrivovioContractor>();
}

public class PrivovioContractor
{
  public string? ContractorIdInWarehouse { get; set; }
  public int Idx { get; set; }
  public string? Name { get; set; }
  public string? Symbol { get; set; }
  public string? NIP { get; set; }
  public string? Address { get; set; }
  public string? Extra { get; set; }
  public bool isFiltrIdx1 { get; set; }
  public bool isFiltrIdx2 { get; set; }
  public bool isFiltrIdx3 { get; set; }
  public bool isFiltrIdx4 { get; set; }


  public bool isError { get; set; }
  public string? Error { get; set; }
  public string? PriceLevel { get; set; }
}

public class PrivovioDocuments
{
  public bool isError { get; set; } = false;
  public string? Error { get; set; }
  public List<PrivovioDocument> PrivovioDocumentItems { get; set; } = new List<PrivovioDocument>();
}

public class PrivovioDocument
{
  public string? ContractorId { get; set; }
  public DocumentTypes DocType { get; set; }
  public ContentDocumentType ContentDocType { get; set; } = ContentDocumentType.NONE;
  public bool IsDocUpdateInWarehouse { get; set; }
  public bool AllowIncomplete { get; set; }
  public string? Number { get; set; }
  public string? Date { get; set; }
  public string? ContractorName { get; set; }
  public string? ContractorNIP { get; set; }
  public string? ContractorCity { get; set; }
  public string? Deliverer { get; set; }
  public string? Uwagi { get; set; }
  public string? ShopNumber { get; set; }
  public int WarehouseId { get; set; }
  public int ProductsCount { get; set; }
  public string? DocInfo { get; set; }
  /// <summary>
  /// No converter is attached here, unlike PrivovioProduct.PrivovioProducts, so this property takes
  /// a JSON array or null but not a single object.
  /// </summary>
  public List<Product>? PrivovioProducts { get; set; }
  public bool isError { get; set; }
  public string? Error { get; set; }
}

public class PrivovioProduct
{
  public bool isError { get; set; }
  public string? Error { get; set; }

  [JsonConverter(typeof(PackageResultsConverter<Product>))]
  public List<Product>? PrivovioProducts { get; set; } = new List<Product>();
}

public class PackageResultsConverter<T> : JsonConverter
{
  public override bool CanConvert(Type objectType) => objectType == typeof(List<T>);
  public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
  {
    // The whole value is loaded as a token first so that its type can be checked. Any non-array
    // token, a JSON null included, becomes a one-element list, which for null holds the default of
    // T.
    JToken token = JToken.Load(reader);
    if (token.Type == JTokenType.Array) return token.ToObject<List<T>>();
    return new List<T> { token.ToObject<T>() };
  }
  public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
  {
    throw new NotSupportedException();
  }
  /// <summary>
  /// With CanWrite false, Newtonsoft never calls WriteJson and serializes the list with its default
  /// array output.
  /// </summary>
  public override bool CanWrite => false;
}

public class PrivovioWarehouses
{
  public bool isError { get; set; } = false;
  public string? Error { get; set; }
  public List<PrivovioWarehouse> PrivovioWarehouseItems { get; set; } = new List<PrivovioWarehouse>();
}

public class PrivovioWarehouse
{
  public string? Id { get; set; }
  public string? Name { get; set; }
}

public class Product
{
  public int Id { get; set; }
  public int idx { get; set; }
  public string? Name { get; set; }
  public string? Jm { get; set; }
  public decimal Price { get; set; }
  public decimal NewPrice { get; set; }
  public decimal PriceZak { get; set; }
  public decimal PriceSp { get; set; }
  public decimal PriceLitr { get; set; }
  public decimal Vat { get; set; }
  public decimal Quantity { get; set; }
  public decimal QuantityTimes { get; set; }
  public decimal WarehouseState { get; set; }
  public string? Barcode { get; set; }
  public bool IsAdditionalBarcode { get; set; }
  public string? Symbol { get; set; }
  public string? Description { get; set; }
  public string? WhatPrices { get; set; }
  public string? Additives { get; set; }
  public string? SerialCode { get; set; }
  public string? Location { get; set; }
  public string? Comment { get; set; }
  public bool IsImage { get; set; }
  public bool IsProductBatch { get; set; }
  public string? Batches { get; set; }
  [JsonConverter(typeof(SingleOrArrayConverter<Detail>))]
  public List<Detail>? Info { get; set; } = new List<Detail>();
}

public class Detail
{

  /// <summary>
  /// A lone string such as "Note": "x" is read as the one-item list ["x"], and an array is read as
  /// it stands.
  /// </summary>
  [JsonConverter(typeof(SingleOrArrayConverter<string>))]
  public List<string>? Note { get; set; } = new List<string>();
}

public class SingleOrArrayConverter<T> : JsonConverter<List<T>>
{
  /// <summary>
  /// A null gives an empty list, an array is deserialized as a list, and any other value is
  /// deserialized as one T and wrapped. The existing or initialized list is ignored and replaced,
  /// so a single value yields exactly one element, or none if it deserializes to null.
  /// </summary>
  public override List<T>? ReadJson(JsonReader reader, Type objectType, List<T>? existingValue, bool hasExistingValue, JsonSerializer serializer)
  {
    if (reader.TokenType == JsonToken.Null)
      return new List<T>();

    if (reader.TokenType == JsonToken.StartArray)
      return serializer.Deserialize<List<T>>(reader) ?? new List<T>();

    var obj = serializer.Deserialize<T>(reader);
    return obj is not null ? new List<T> { obj } : new List<T>();
  }

  public override void WriteJson(JsonWriter writer, List<T>? value, JsonSerializer serializer)
  {
    // Writing always produces an array, even for one element, and reading accepts that array back.
    serializer.Serialize(writer, value);
  }
}
