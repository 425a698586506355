/*
 * Keeps one process-wide message store and converts it to and from JSON. Parse merges a peer's
 * store into it, Serialize renders it for TCP replies, and both replacing the store and merging
 * into it hold _lock.
 */
using static Alpha4.Messages;
using Newtonsoft.Json;

namespace Alpha4;

public static class LocalMessages
{
    private static object _lock = new object();
    private static RootObject _messages = new RootObject();
    
    public static RootObject Value
    {
        get => _messages;
        set
        {
            lock (_lock)
            {
                _messages = value;
            }
        }
    }
    
    /// <summary>
    /// Each parsed entry overwrites any entry with the same key in the store, but the method
    /// returns only the parsed object. On any failure it retries with one more closing brace
    /// appended. Attempts 0 to 3 retry, so attempt 4 returns null after four braces have been
    /// added.
    /// </summary>
    public static RootObject Parse(string json, int attempt = 0)
    {
        try
        {
        
            var messages =  JsonConvert.DeserializeObject<RootObject>(json);
            Console.WriteLine("Status: "+ messages.Status);
            Console.WriteLine($"Number of messages: {messages.Messages.Count}");
            lock (_lock)
            {
                foreach (var message in messages.Messages)
                {
                    _messages.Messages[message.Key] = message.Value;
                }
            }
            
            return messages;
        }
        catch (Exception e)
        {
            if (attempt > 3)
            {
                Console.WriteLine("Error deserializing JSON: " + e.Message);
                return null;
            }
            Console.WriteLine("Error deserializing JSON: " + e.Message);
            return Parse(json + "}", attempt + 1);
        }
    }
    public static string? Serialize()
    {
        try
        {
            return JsonConvert.SerializeObject(_messages);
   
        }
        catch (Exception e)
        {
            Console.WriteLine("Error deserializing JSON: " + e.Message);
        }
        return null;
    }
}
