using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.BaseLinker.Api;

/// <summary>
/// Parameters of a single BaseLinker connector call.
/// </summary>
public class ConnectorRequest
{
    /// <summary>
    /// Name of the form/query field carrying the store password.
    /// </summary>
    public const string PasswordField = "bl_pass";

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorRequest"/> class.
    /// </summary>
    /// <param name="values">Raw parameters.</param>
    /// <param name="clientIp">Client IP address.</param>
    public ConnectorRequest(IDictionary<string, string> values, string clientIp)
    {
        Values = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        ClientIp = clientIp ?? string.Empty;
    }

    /// <summary>
    /// Gets all parameters of the call.
    /// </summary>
    public IDictionary<string, string> Values { get; }

    /// <summary>
    /// Gets the client IP address.
    /// </summary>
    public string ClientIp { get; }

    /// <summary>
    /// Gets the requested method name.
    /// </summary>
    public string Action => Get("action")?.Trim() ?? string.Empty;

    /// <summary>
    /// Gets the password provided in the request.
    /// </summary>
    public string Password => Get(PasswordField) ?? string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the call must not change any data.
    /// </summary>
    public bool NoSideEffects { get; set; }

    /// <summary>
    /// Builds the request from an HTTP form and query string.
    /// </summary>
    /// <param name="form">Form data.</param>
    /// <param name="query">Query string.</param>
    /// <param name="clientIp">Client IP address.</param>
    /// <returns>The request instance.</returns>
    public static ConnectorRequest FromHttp(IFormCollection form, IQueryCollection query, string clientIp)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (form is not null)
        {
            foreach (var field in form)
                values[field.Key] = field.Value.ToString();
        }

        if (query is not null)
        {
            foreach (var field in query)
            {
                if (field.Key.Equals("route", StringComparison.OrdinalIgnoreCase) || values.ContainsKey(field.Key))
                    continue;
                values[field.Key] = field.Value.ToString();
            }
        }

        return new ConnectorRequest(values, clientIp);
    }

    /// <summary>
    /// Gets a raw parameter value.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <returns>The value or <c>null</c>.</returns>
    public string Get(string name)
    {
        return Values.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Gets the first non-empty value from the given names.
    /// </summary>
    /// <param name="names">Parameter names.</param>
    /// <returns>The first non-empty value or <c>null</c>.</returns>
    public string GetFirst(params string[] names)
    {
        foreach (var name in names)
        {
            var value = Get(name);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Checks whether a parameter holds a non-empty value.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <returns><c>true</c> when the parameter holds a value.</returns>
    public bool Has(string name)
    {
        return !string.IsNullOrWhiteSpace(Get(name));
    }

    /// <summary>
    /// Reads an integer parameter.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <param name="defaultValue">Value used when the parameter is empty or not a number.</param>
    /// <returns>The parsed value.</returns>
    public int GetInt(string name, int defaultValue = 0)
    {
        return ParseInt(Get(name)) ?? defaultValue;
    }

    /// <summary>
    /// Reads a 64-bit integer parameter.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <param name="defaultValue">Value used when the parameter is empty or not a number.</param>
    /// <returns>The parsed value.</returns>
    public long GetLong(string name, long defaultValue = 0)
    {
        return long.TryParse(Get(name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Reads a decimal parameter.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <returns>The parsed value or <c>null</c>.</returns>
    public decimal? GetDecimal(string name)
    {
        return ParseDecimal(Get(name));
    }

    /// <summary>
    /// Reads a boolean parameter.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <returns><c>true</c> when the parameter holds a truthy value.</returns>
    public bool GetFlag(string name)
    {
        return IsTrue(Get(name));
    }

    /// <summary>
    /// Reads a parameter sent as JSON or in the bracket notation (e.g. <c>product[0][text_fields][name]</c>)
    /// as a JSON array.
    /// </summary>
    /// <param name="name">Parameter name (top level).</param>
    /// <returns>The reconstructed array; an empty array when the parameter is absent.</returns>
    public JArray GetArray(string name)
    {
        var json = Get(name);

        JToken token;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                token = JToken.Parse(json);
            }
            catch (JsonException)
            {
                throw new ConnectorException(ConnectorErrorCodes.Error, $"The '{name}' parameter is not a valid JSON.");
            }
        }
        else
        {
            token = BuildNestedToken(name);
        }

        switch (token)
        {
            case null:
                return new JArray();
            case JArray array:
                return array;
            case JObject raw:
                return new JArray(raw.Properties().Select(property => property.Value));
            default:
                throw new ConnectorException(ConnectorErrorCodes.Error, $"The '{name}' parameter is not an array.");
        }
    }

    /// <summary>
    /// Returns the request parameters as a JSON string for logging (the password field is not included).
    /// </summary>
    /// <returns>The JSON text.</returns>
    public string ToLogText()
    {
        var values = Values
            .Where(pair => !pair.Key.Equals(PasswordField, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        return JsonConvert.SerializeObject(values, Formatting.Indented);
    }

    /// <summary>
    /// Parses an integer value.
    /// </summary>
    /// <param name="value">Value to parse.</param>
    /// <returns>The number or <c>null</c>.</returns>
    public static int? ParseInt(string value)
    {
        return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>
    /// Parses a decimal value (accepts a comma or a dot as the decimal separator).
    /// </summary>
    /// <param name="value">Value to parse.</param>
    /// <returns>The number or <c>null</c>.</returns>
    public static decimal? ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim().Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }

    /// <summary>
    /// Checks whether the value means "true" (1 or "true").
    /// </summary>
    /// <param name="value">Value to check.</param>
    /// <returns><c>true</c> when the value is truthy.</returns>
    public static bool IsTrue(string value)
    {
        value = value?.Trim();
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads a string property of a JSON element.
    /// </summary>
    /// <param name="element">JSON element.</param>
    /// <param name="name">Property name.</param>
    /// <returns>The property value or <c>null</c>.</returns>
    public static string GetString(JToken element, string name)
    {
        if (element is not JObject obj)
            return null;

        var token = obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
        if (token is null || token.Type == JTokenType.Null)
            return null;

        return token.Type switch
        {
            JTokenType.String => token.Value<string>(),
            _ => token.ToString(Formatting.None)
        };
    }

    private static readonly Regex BracketKeyRegex = new(@"\[(.*?)\]", RegexOptions.Compiled);

    private JToken BuildNestedToken(string name)
    {
        var prefix = name + "[";
        var root = new JObject();

        foreach (var pair in Values)
        {
            var key = pair.Key;
            if (key.Length <= name.Length || !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var keys = BracketKeyRegex.Matches(key[name.Length..])
                .Select(match => match.Groups[1].Value)
                .ToList();
            if (keys.Count == 0)
                continue;

            var current = root;
            for (var i = 0; i < keys.Count; i++)
            {
                var part = keys[i].Length == 0 ? current.Count.ToString(CultureInfo.InvariantCulture) : keys[i];
                if (i == keys.Count - 1)
                {
                    current[part] = pair.Value;
                    break;
                }

                if (current[part] is not JObject child)
                {
                    child = new JObject();
                    current[part] = child;
                }
                current = child;
            }
        }

        return root.Count > 0 ? NormalizeNumericKeys(root) : null;
    }

    private static JToken NormalizeNumericKeys(JToken token)
    {
        if (token is not JObject obj)
            return token;

        foreach (var property in obj.Properties().ToList())
            property.Value = NormalizeNumericKeys(property.Value);

        var properties = obj.Properties().ToList();
        if (properties.Count > 0 && properties.All(property => int.TryParse(property.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            return new JArray(properties.OrderBy(property => int.Parse(property.Name, CultureInfo.InvariantCulture)).Select(property => property.Value));

        return obj;
    }
}
