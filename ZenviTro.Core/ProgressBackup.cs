using System.Text.Json;

namespace ZenviTro.Core;

/// <summary>A progress backup is the page's own data, which is always one JSON object.</summary>
public static class ProgressBackup
{
    public static string Validate(string data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return data;
            }
        }
        catch (JsonException)
        {
        }

        throw new InvalidDataException("This file is not a ZenviTro progress backup.");
    }
}
