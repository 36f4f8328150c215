using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Lupa.Views;

/// <summary>
/// Turns the light markup of the steps and of the AI's answers into text blocks: a line starting
/// with "#" is a heading, "- " a list item, and **bold** is bold.
/// </summary>
public static class AnswerRenderer
{
    public static List<FrameworkElement> Render(string text)
    {
        var blocks = new List<FrameworkElement>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            if (line.StartsWith('#'))
            {
                line = line.TrimStart('#').Trim();
                block.FontSize = 16;
                block.FontWeight = FontWeights.SemiBold;
                block.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            }
            else if (line.StartsWith("- "))
            {
                line = "•  " + line[2..];
                block.Margin = new Thickness(12, 0, 0, 4);
            }
            // Every odd piece between "**" marks is bold: "a **b** c" splits into a, b, c.
            var pieces = line.Split("**");
            for (var i = 0; i < pieces.Length; i++)
                if (pieces[i].Length > 0)
                    block.Inlines.Add(i % 2 == 1 ? new Bold(new Run(pieces[i])) : new Run(pieces[i]));
            blocks.Add(block);
        }
        return blocks;
    }
}
