/*
 * Result envelope for direct-message calls: Code stays "ok" unless set, and Fail builds an error
 * carrying a code, a message and empty lists.
 */
using System.Text.Json.Serialization;

namespace JalteTo.Core.Community;

public sealed class DmResponse
{
    public DmResponse() { }

    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    public List<DmConversation> Conversations { get; set; } = new();
    public List<DmMessage> Messages { get; set; } = new();
    public int Unread { get; set; }
    public string Allow { get; set; } = "everyone";
    public bool CanStart { get; set; }

    /// <summary>
    /// Derived from Code, so it is kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsOk => Code == "ok";

    public static DmResponse Fail(string code, string message) => new() { Code = code, Message = message };
}
