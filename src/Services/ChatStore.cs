/*
 * Keeps one account's conversations in memory and persists the whole list to that account's JSON
 * file through Storage. Create only adds to the list, so a new chat is written to disk on the next
 * Touch, Delete or Clear.
 */
using System.Linq;
using Lupa.Models;

namespace Lupa.Services;

public sealed class ChatMessage
{
    public bool IsUser { get; set; }

    public AnswerMode Mode { get; set; }

    public bool HasImage { get; set; }

    public string Text { get; set; } = "";
}

public sealed class Conversation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Title { get; set; } = "Новый чат";

    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public List<ChatMessage> Messages { get; set; } = new();
}

public sealed class ChatStore
{
    private readonly string _file;
    private readonly List<Conversation> _items;

    public ChatStore(string accountId)
    {
        _file = FileFor(accountId);
        _items = Storage.Load<List<Conversation>>(_file);
    }

    /// <summary>
    /// AccountService builds the same name to delete or move history, so changing this format
    /// leaves existing files unread.
    /// </summary>
    public static string FileFor(string accountId) => $"chats-{accountId}.json";

    /// <summary>
    /// Returns a new list sorted newest first on every call; the stored order in _items is left
    /// unchanged.
    /// </summary>
    public IReadOnlyList<Conversation> Items =>
        _items.OrderByDescending(c => c.UpdatedAt).ToList();

    public Conversation Create(string firstQuestion, bool hasImage)
    {
        var title = firstQuestion.Trim();
        if (title.Length == 0)
            title = hasImage ? "Задача со скриншота" : "Новый чат";
        // A 50-character question becomes its first 40 characters plus "…"; titles of 41 or 42
        // characters are kept whole.
        if (title.Length > 42)
            title = title[..40].TrimEnd() + "…";

        var conversation = new Conversation { Title = title };
        _items.Add(conversation);
        return conversation;
    }

    public void Touch(Conversation conversation)
    {
        conversation.UpdatedAt = DateTime.Now;
        Save();
    }

    public void Delete(Conversation conversation)
    {
        _items.Remove(conversation);
        Save();
    }

    public void Clear()
    {
        _items.Clear();
        Save();
    }

    private void Save() => Storage.Save(_file, _items);
}
