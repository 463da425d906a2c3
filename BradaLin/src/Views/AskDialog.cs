/*
 * Builds modal dialogs in code and pairs them with a panel that shares one row's width among
 * buttons. AskDialog translates the title and each message line. Lines shaped like "key: value"
 * get a muted key run, and Show awaits ShowDialog<bool>, so every button closes the window with
 * its own answer. EvenRow measures visible children at their natural width and then asks Shares to
 * split the row. Shares gives each button that wants more than the current average its own width
 * and divides what remains evenly among the others.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BradaLin.Core;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BradaLin.Views
{
/// <summary>
/// Окно вопроса или сообщения. В строках вида "ключ: значение" ключ приглушён,
/// а значение показано обычным цветом.
/// </summary>
public sealed class AskDialog : Window
{
    /// <summary>
    /// The key is 1 to 48 characters up to the first colon, followed by ": " and a non-empty value.
    /// For "Path: C:\tmp", the key is "Path" and the value is "C:\tmp".
    /// </summary>
    private static readonly Regex Pair = new(@"^(?<key>[^:]{1,48}): (?<value>.+)$", RegexOptions.CultureInvariant);

    private AskDialog(Window owner, string title, string message, bool yesNo, string tone)
    {
        // The translated title is used both for the window title and for the heading inside the
        // window.
        title = Lang.T(title);
        Title = title;
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = owner.Icon;
        Ui.Ink(this, BackgroundProperty, "AppBg");
        Ui.Ink(this, ForegroundProperty, "TextMain");
        Ui.Ink(this, FontFamilyProperty, "FontUi");
        FontSize = 13;
        // Copies the owner's "vault" class so that styles keyed on it also apply here.
        Classes.Set("vault", owner.Classes.Contains("vault"));

        var rows = new StackPanel();
        // CRLF is folded to LF first, so each line is translated and styled on its own.
        foreach (var raw in message.Replace("\r\n", "\n").Split('\n'))
        {
            string text = Lang.T(raw);
            var line = new TextBlock { Classes = { "plain" }, TextWrapping = TextWrapping.Wrap };
            var match = Pair.Match(text);
            // A key that contains ". " is taken as part of a sentence, not a label, and the line
            // stays plain text.
            if (match.Success && !match.Groups["key"].Value.Contains(". ", StringComparison.Ordinal))
            {
                line.Inlines = new InlineCollection
                {
                    new Run($"{match.Groups["key"].Value}: ") { Foreground = App.Ink("TextMuted") },
                    new Run(match.Groups["value"].Value)
                };
            }
            else
                line.Text = text.Length > 0 ? text : " ";
            rows.Children.Add(line);
        }

        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // Each button closes the dialog with its answer; the right margin spaces it from the next
        // button.
        Button AddButton(string name, string caption, bool answer, double right)
        {
            var control = new Button { Name = name, Content = Lang.T(caption), MinWidth = 118, MinHeight = 30, Margin = new Thickness(0, 0, right, 0) };
            control.Click += (_, _) => Close(answer);
            row.Children.Add(control);
            return control;
        }

        Button first;
        if (yesNo)
        {
            // Cancel comes first and is the cancel button, so Escape closes with false; the tone
            // class goes only on Yes.
            first = AddButton("AskCancel", "ОТМЕНА", false, 9);
            first.IsCancel = true;
            var yes = AddButton("AskYes", "ДА", true, 0);
            if (tone.Length > 0)
                yes.Classes.Add(tone);
        }
        else
        {
            // The single button is both default and cancel, so Enter and Escape both close with
            // true.
            first = AddButton("AskOk", "ПОНЯТНО", true, 0);
            first.IsDefault = true;
            first.IsCancel = true;
        }

        // In the yes/no form this focuses Cancel, not Yes.
        Opened += (_, _) => first.Focus();
        var heading = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        var panel = new StackPanel
        {
            Children =
            {
                heading, rows, row
            }
        };
        Content = Ui.Ink(Ui.Ink(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(10),
            Padding = new Thickness(18, 15),
            Child = panel,
        }, Border.BackgroundProperty, "PanelBg"), Border.BorderBrushProperty, "BorderSoft");
    }

    /// <summary>Открывает окно и показывает, какого выбора оно ждёт.</summary>
    public static Task<bool> YesNo(Window owner, string title, string message,
        string tone = "") => Show(owner, title, message, true, tone);

    /// <summary>Открывает окно с одним ясным действием.</summary>
    public static Task Ok(Window owner, string title, string message) =>
        Show(owner, title, message, false, "");

    /// <summary>
    /// A window closed without a button returns default(bool), which is false.
    /// </summary>
    private static async Task<bool> Show(Window owner, string title, string message,
        bool yesNo, string tone) =>
        await new AskDialog(owner, title, message, yesNo, tone).ShowDialog<bool>(owner);
}

/// <summary>
/// Строка кнопок, делящая всю доступную ширину поровну. Кнопка, которой её доли мало,
/// получает свою ширину, а остальные делят оставшееся место.
/// </summary>
public sealed class EvenRow : Panel
{
    /// <summary>Промежуток между соседними кнопками.</summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<EvenRow, double>(nameof(Spacing));

    static EvenRow()
    {
        // A change of Spacing triggers a new measure.
        AffectsMeasure<EvenRow>(SpacingProperty);
    }

    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>Сколько по высоте занимает самая высокая кнопка ряда.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured with unbounded width, so DesiredSize is their natural width. The
        // row asks for all of a finite width, or for the summed widths plus gaps when the width is
        // infinite.
        double widths = 0;
        double height = 0;
        int count = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
                continue;
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            widths += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
            count++;
        }
        widths += Spacing * Math.Max(0, count - 1);
        return new Size(double.IsInfinity(availableSize.Width) ? widths : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Hidden children are not arranged.
        var seen = Children.Where(child => child.IsVisible).ToList();
        if (seen.Count == 0)
            return finalSize;
        // The room passed to Shares is the final width minus the gaps between visible buttons.
        double[] share = Shares(seen.Select(child => child.DesiredSize.Width).ToArray(),
            finalSize.Width - Spacing * (seen.Count - 1));
        double left = 0;
        for (int i = 0; i < seen.Count; i++)
        {
            seen[i].Arrange(new Rect(left, 0, share[i], finalSize.Height));
            left += share[i] + Spacing;
        }
        return finalSize;
    }

    /// <summary>Делит место поровну: кнопка, которой нужно больше средней доли, получает
    /// свою ширину, а остаток снова делится между остальными.</summary>
    public static double[] Shares(double[] wants, double room)
    {
        // Each pass either settles at least one button or returns, so the loop ends. Wants
        // [40,200,60] with room 300 go through averages 100, 50 and 40, settling 200, then 60,
        // then 40 as the last share.
        var widths = new double[wants.Length];
        var settled = new bool[wants.Length];
        while (true)
        {
            int rest = settled.Count(one => !one);
            if (rest == 0)
                return widths;
            // The average is clamped at 0 when settled widths exceed the room. Wants [150,30] with
            // room 100 give [150,30], so the total can go past the room.
            double average = Math.Max(0, (room - Enumerable.Range(0, wants.Length).Where(i => settled[i]).Sum(i => widths[i])) / rest);
            bool locked = false;
            for (int i = 0; i < wants.Length; i++)
            {
                if (!settled[i] && wants[i] > average)
                {
                    settled[i] = true;
                    widths[i] = wants[i];
                    locked = true;
                }
            }
            // If nothing passed the average, every unsettled button gets it; for example,
            // [40,60,80] in room 300 gives 100 each.
            if (!locked)
            {
                for (int i = 0; i < wants.Length; i++)
                    if (!settled[i])
                        widths[i] = average;
                return widths;
            }
        }
    }
}
}
