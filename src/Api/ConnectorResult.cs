using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Api;

/// <summary>
/// Result of a connector action: the response sent to BaseLinker and the data of its log entry.
/// </summary>
public class ConnectorResult
{
    public object Response { get; set; }
    public int Count { get; set; }
    public string Summary { get; set; }
    public BaseLinkerLogType? LogType { get; set; }
    /// <summary>Level of the log entry: it only rises, so a later warning keeps an earlier error of the same request.</summary>
    public BaseLinkerLogLevel LogLevel { get; set => field = value > field ? value : field; } = BaseLinkerLogLevel.Success;
    public IList<string> Notes { get; } = new List<string>();
    public int OrderId { get; set; }
    public bool IsWrite { get; set; }
}

/// <summary>
/// Error of a connector action, returned to BaseLinker as error_code / error_text.
/// </summary>
public class ConnectorException : Exception
{
    public ConnectorException(string errorCode, string errorText) : base(errorText)
    {
        ErrorCode = errorCode;
        ErrorText = errorText;
    }

    public string ErrorCode { get; }
    public string ErrorText { get; }
}

public static class ConnectorErrorCodes
{
    public const string Error = BaseLinkerDefaults.ErrorBadParameters;
}

/// <summary>
/// JSON keys of the connector responses.
/// </summary>
public static class BaseLinkerParams
{
    public const string Platform = "platform";
    public const string ErrorCode = "error_code";
    public const string ErrorMessage = "error_text";
}

public class ConnectorErrorResponse
{
    [JsonProperty("error")]
    public bool Error => true;

    [JsonProperty(BaseLinkerParams.ErrorCode)]
    public string ErrorCode { get; set; }

    [JsonProperty(BaseLinkerParams.ErrorMessage)]
    public string ErrorText { get; set; }
}

public class ConnectorFileVersion
{
    [JsonProperty(BaseLinkerParams.Platform)]
    public string Platform { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("standard")]
    public int Standard { get; set; }
}

/// <summary>
/// JSON serialization of the connector responses.
/// </summary>
public static class ConnectorJson
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Culture = System.Globalization.CultureInfo.InvariantCulture
    };

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);
}
