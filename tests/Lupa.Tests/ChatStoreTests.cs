/*
 * Checks that ChatStore titles a new chat by its first question and that the chats it saves per
 * account id can be read back, deleted and cleared.
 */
using Lupa.Services;

namespace Lupa.Tests;

public class ChatStoreTests
{
    [Fact]
    public void TitlesAChatByItsFirstQuestion()
    {
        var chats = new ChatStore("titles");
        var fortyTwo = new string('а', 42);

        Assert.Equal("Реши 2 + 2", chats.Create("  Реши 2 + 2 \n", hasImage: false).Title);
        Assert.Equal(fortyTwo, chats.Create(fortyTwo, hasImage: false).Title);
        // 39 letters, a space and 42 more letters (82 characters) are expected to shorten to the
        // first 39 letters and "…".
        Assert.Equal(new string('б', 39) + "…", chats.Create(new string('б', 39) + " " + fortyTwo, hasImage: false).Title);
        // Text that is blank after trimming gives the screenshot title when there is an image, and
        // "Новый чат" when there is none.
        Assert.Equal("Задача со скриншота", chats.Create(" ", hasImage: true).Title);
        Assert.Equal("Новый чат", chats.Create("", hasImage: false).Title);
    }

    [Fact]
    public void KeepsTheChatsOfAnAccount()
    {
        var chats = new ChatStore("kept");
        var first = chats.Create("Первый", hasImage: false);
        first.Messages.Add(new ChatMessage { IsUser = true, Mode = AnswerMode.Hint, HasImage = true, Text = "Первый" });
        first.Messages.Add(new ChatMessage { Mode = AnswerMode.Hint, Text = "**Ответ**" });
        chats.Touch(first);
        var second = chats.Create("Второй", hasImage: false);
        chats.Touch(second);

        var again = new ChatStore("kept");
        // "Второй" was touched last and comes first in the list.
        Assert.Equal(["Второй", "Первый"], again.Items.Select(c => c.Title));
        var messages = again.Items[1].Messages;
        Assert.True(messages[0] is { IsUser: true, Mode: AnswerMode.Hint, HasImage: true, Text: "Первый" });
        Assert.Equal("**Ответ**", messages[1].Text);

        again.Delete(again.Items[0]);
        Assert.Equal(["Первый"], new ChatStore("kept").Items.Select(c => c.Title));

        new ChatStore("kept").Clear();
        Assert.Empty(new ChatStore("kept").Items);
        // Clearing one account's store leaves other ids untouched.
        Assert.Empty(new ChatStore("another").Items);
    }
}
