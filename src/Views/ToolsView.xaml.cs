/*
 * Runs an overlay panel with four math tools: an expression calculator with a short history,
 * fraction arithmetic with decimal-to-fraction conversion, three percent calculators, and
 * step-by-step linear or quadratic equations. Calculator input from key clicks and the keyboard
 * goes through Press, which edits the shared _expression string, and UpdateCalc then re-evaluates
 * it as a live preview. The other tools recompute in full on every change event: they read their
 * text boxes, call Fraction, StepSolver and Calculator, and render steps through AnswerRenderer.
 * Open and Close drive the opacity and scale animations, and Closed is raised only after the exit
 * fade ends.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lupa.Services;

namespace Lupa.Views;

/// <summary>
/// Панель инструментов — калькулятор и три калькулятора по математике, одно наложение поверх
/// окна: плавный «пружинистый» выезд панели, затемнение фона, боковые вкладки
/// инструментов.
///
/// <para>Все пересчёты живут в сервисах (<see cref="Calculator"/>, <see cref="StepSolver"/>,
/// <see cref="Fraction"/>); здесь только сборка разметки и подключение к событиям. При узком
/// окне боковые вкладки становятся полоской сверху.</para>
/// </summary>
public partial class ToolsView : UserControl
{
    /// <summary>
    /// The member names must match the Tag strings on the tab radio buttons, because Tab_Checked
    /// parses those tags with Enum.Parse, which throws on a tag that matches no member.
    /// </summary>
    public enum Tool { Calc, Fraction, Percent, Equation }

    /// <summary>
    /// Window width in device-independent units below which the side tab column becomes a top
    /// strip, e.g. 650 is narrow and 700 is wide.
    /// </summary>
    private const double NarrowWidth = 700;
    /// <summary>
    /// Maximum number of history rows; Commit drops the oldest entry once a seventh is added.
    /// </summary>
    private const int HistoryLimit = 6;

    /// <summary>
    /// Keypad buttons are created in this array order. Input is either literal text appended to the
    /// expression or one of the command words clear, back, negate or equals that Press handles.
    /// Kind only selects the styling in BuildKeypad, and "digit" falls to the default branch.
    /// </summary>
    private static readonly (string Label, string Input, string Kind)[] Keys =
    [
        ("sin", "sin(", "fn"), ("cos", "cos(", "fn"), ("tan", "tan(", "fn"), ("π", "π", "fn"), ("C", "clear", "clear"),
        ("√", "√(", "fn"), ("x²", "²", "fn"), ("xʸ", "^", "fn"), ("(", "(", "fn"), (")", ")", "fn"), ("7", "7", "digit"),
        ("8", "8", "digit"), ("9", "9", "digit"), ("÷", "÷", "op"), ("⌫", "back", "fn"), ("4", "4", "digit"),
        ("5", "5", "digit"), ("6", "6", "digit"), ("×", "×", "op"), ("%", "%", "op"), ("1", "1", "digit"),
        ("2", "2", "digit"), ("3", "3", "digit"), ("−", "−", "op"), ("ln", "ln(", "fn"), ("0", "0", "digit"),
        (",", ",", "digit"), ("±", "negate", "fn"), ("+", "+", "op"), ("=", "equals", "equals"),
    ];

    /// <summary>
    /// Newest entry first. Result strings already use the Unicode minus sign.
    /// </summary>
    private readonly List<(string Expression, string Result)> _history = [];
    /// <summary>
    /// Display-form expression using −, ×, ÷ and a decimal comma, passed straight to
    /// Calculator.Evaluate.
    /// </summary>
    private string _expression = "";
    /// <summary>
    /// Last layout applied by Root_SizeChanged, which re-lays out only when the width crosses
    /// NarrowWidth. The initial false means the wide layout counts as current.
    /// </summary>
    private bool _isNarrow;
    /// <summary>
    /// Handlers that can fire while InitializeComponent is still creating controls return early
    /// until this is set at the end of the constructor.
    /// </summary>
    private bool _isReady;

    /// <summary>Панель закрылась — после анимации ухода.</summary>
    public event EventHandler? Closed;

    public ToolsView()
    {
        InitializeComponent();
        Focusable = true;
        // Runs after InitializeComponent, because BuildKeypad looks up the CalcKey style and adds
        // buttons to the Keypad element.
        BuildKeypad();
        ThemeManager.Changed += (_, _) => RefreshAll();
        // Set before RefreshAll so that the first refresh is not skipped by its own guard.
        _isReady = true;
        RefreshAll();
        RenderHistory();
    }

    /// <summary>Показать панель сразу на нужном инструменте.</summary>
    public void Open(Tool tool)
    {
        (tool switch
        {
            Tool.Fraction => FractionTab,
            Tool.Percent => PercentTab,
            Tool.Equation => EquationTab,
            _ => CalcTab,
        }).IsChecked = true;
        // Called directly because setting IsChecked on a tab that is already checked raises no
        // Checked event, so Tab_Checked would not switch the panel.
        ShowTool(tool);
        Visibility = Visibility.Visible;
        Animate(isIn: true);
        // Focus lets the preview keyboard handlers receive typing; Focusable is enabled in the
        // constructor.
        Focus();
    }

    public void Close()
    {
        // A hidden panel does nothing, so Closed is not raised for it.
        if (Visibility != Visibility.Visible) return;
        // The view collapses and Closed fires only from the completion callback, after the exit
        // animation has played.
        Animate(isIn: false, done: () =>
        {
            Visibility = Visibility.Collapsed;
            Closed?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Пружинистый выезд панели и затемнение фона; уход короче заезда и без пружины.
    /// </summary>
    private void Animate(bool isIn, Action? done = null)
    {
        // The entry takes 300 ms and the exit 180 ms. BackEase with amplitude 0.25 overshoots
        // slightly past full size before settling.
        TimeSpan duration = TimeSpan.FromMilliseconds(isIn ? 300 : 180);
        IEasingFunction easing = isIn
            ? new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 }
            : new CubicEase { EasingMode = EasingMode.EaseIn };
        // Entry scales from 94% up to 100%; the exit shrinks from 100% down to 96% while fading.
        double from = isIn ? 0.94 : 1.0, to = isIn ? 1.0 : 0.96;

        Backdrop.BeginAnimation(OpacityProperty,
            new DoubleAnimation(isIn ? 0 : 1, isIn ? 1 : 0, TimeSpan.FromMilliseconds(isIn ? 220 : 180)));
        var panel = new DoubleAnimation(isIn ? 0 : 1, isIn ? 1 : 0, duration);
        // Only the panel's opacity animation carries the callback, so done runs when the panel
        // fade finishes. On exit this is the same 180 ms as the backdrop fade.
        if (done != null) panel.Completed += (_, _) => done();
        Panel.BeginAnimation(OpacityProperty, panel);
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(from, to, duration) { EasingFunction = easing });
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(from, to, duration) { EasingFunction = easing });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e) => Close();

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised during construction and tabs without a string Tag.
        if (!_isReady || sender is not RadioButton tab || tab.Tag is not string tag) return;
        ShowTool(Enum.Parse<Tool>(tag));
    }

    private void ShowTool(Tool tool)
    {
        (Tool Tool, FrameworkElement Panel)[] panels =
            [(Tool.Calc, CalcPanel), (Tool.Fraction, FractionPanel), (Tool.Percent, PercentPanel), (Tool.Equation, EquationPanel)];
        // Exactly the matching panel is shown and faded in from 10 units lower; every other panel
        // is collapsed.
        foreach ((Tool t, FrameworkElement panel) in panels)
        {
            panel.Visibility = t == tool ? Visibility.Visible : Visibility.Collapsed;
            if (t == tool) MainWindow.FadeIn(panel, fromY: 10);
        }
        // Each tool starts at the top, not at the scroll offset left by the previous one.
        ContentScroll.ScrollToTop();
        Focus();
    }

    /// <summary>
    /// Узкое окно превращает боковую полоску вкладок в верхнюю.
    /// </summary>
    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool narrow = e.NewSize.Width < NarrowWidth;
        // Only a crossing of the threshold changes the layout, so ordinary resizing does not
        // rebuild the grid.
        if (narrow == _isNarrow) return;
        _isNarrow = narrow;

        // A zero-width nav column lets the nav host take one row across both columns instead of
        // spanning both rows in the first column.
        NavColumn.Width = new GridLength(narrow ? 0 : 210);
        Grid.SetRowSpan(NavHost, narrow ? 1 : 2);
        Grid.SetColumnSpan(NavHost, narrow ? 2 : 1);
        NavHost.CornerRadius = narrow ? new CornerRadius(20, 20, 0, 0) : new CornerRadius(20, 0, 0, 20);
        NavHost.BorderThickness = narrow ? new Thickness(0, 0, 0, 1) : new Thickness(0, 0, 1, 0);
        Nav.Orientation = narrow ? Orientation.Horizontal : Orientation.Vertical;
        NavTitle.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        ((FrameworkElement)NavTitle.Parent).Margin = narrow
            ? new Thickness(10, 10, 50, 6) : new Thickness(14, 22, 14, 14);

        // In narrow mode the content moves to column 0 and spans both columns, taking the room the
        // side tabs used.
        Grid.SetColumn(ContentScroll, narrow ? 0 : 1);
        Grid.SetColumnSpan(ContentScroll, narrow ? 2 : 1);
        ContentHost.Margin = narrow ? new Thickness(16, 14, 16, 14) : new Thickness(30, 24, 30, 20);
        Panel.Margin = new Thickness(narrow ? 8 : 24);
    }

    /// <summary>Перерисовать всё под новую тему — числа окрашены акцентом и их надо перекрасить.</summary>
    private void RefreshAll()
    {
        // Re-runs every tool's update so all displayed output is rebuilt. The guard covers theme
        // changes raised before construction ends.
        if (!_isReady) return;
        UpdateCalc();
        UpdateFraction();
        UpdateDecimal();
        UpdatePercents();
        UpdateEquation();
    }

    // --- общее -----------------------------------------------------------------------------

    /// <summary>Тонкая обёртка: привязать свойство к ресурсу темы и вернуть сам элемент.</summary>
    private static T Themed<T>(T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        // A resource reference keeps following the theme resource, so the element recolours when
        // the theme dictionary changes.
        element.SetResourceReference(property, key);
        return element;
    }

    private static void Pulse(FrameworkElement element) => MainWindow.FadeIn(element, fromY: 6);

    /// <summary>
    /// Fields accept whole expressions, e.g. "2+3" yields 5. Blank text or any MathException from
    /// Evaluate yields null, which callers treat as not filled in.
    /// </summary>
    private static double? TryNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return Calculator.Evaluate(text); }
        catch (MathException) { return null; }
    }

    // --- Калькулятор --------------------------------------------------------------------------

    private void BuildKeypad()
    {
        foreach ((string label, string input, string kind) in Keys)
        {
            var key = new Button { Style = (Style)FindResource("CalcKey"), Content = label, Tag = input };
            switch (kind)
            {
                case "op":
                    key.SetResourceReference(BackgroundProperty, "KeyOperatorBrush");
                    key.SetResourceReference(ForegroundProperty, "AccentTextBrush");
                    key.FontSize = 20;
                    break;
                case "fn":
                    key.SetResourceReference(BackgroundProperty, "SurfaceBrush");
                    key.SetResourceReference(ForegroundProperty, "Text2Brush");
                    key.FontSize = 15;
                    break;
                case "clear":
                    key.SetResourceReference(BackgroundProperty, "SurfaceBrush");
                    key.SetResourceReference(ForegroundProperty, "ErrorBrush");
                    key.FontWeight = FontWeights.SemiBold;
                    break;
                case "equals":
                    key.SetResourceReference(BackgroundProperty, "AccentBrush");
                    key.SetResourceReference(ForegroundProperty, "OnAccentBrush");
                    key.FontSize = 22;
                    key.FontWeight = FontWeights.SemiBold;
                    break;
                default:
                    key.FontWeight = FontWeights.SemiBold;
                    break;
            }
            // foreach deconstruction declares fresh variables on each iteration, so each button's
            // handler keeps its own input.
            key.Click += (_, _) => Press(input);
            Keypad.Children.Add(key);
        }
    }

    private void Press(string input)
    {
        switch (input)
        {
            case "clear":
                _expression = "";
                break;
            case "back":
                // Backspace removes a whole function token at the end, e.g. "2×sin(" becomes "2×";
                // otherwise it removes one character.
                string[] functions = ["sin(", "cos(", "tan(", "ln(", "√("];
                foreach (string function in functions)
                {
                    if (!_expression.EndsWith(function)) continue;
                    _expression = _expression[..^function.Length];
                    UpdateCalc();
                    return;
                }
                // Backspace on an empty expression leaves it empty.
                if (_expression.Length > 0) _expression = _expression[..^1];
                break;
            case "negate":
                // Negate is a toggle. Empty gives "−", "5" gives "−(5)", and "−(5)" unwraps back
                // to "5". "−(2)+(3)" is wrapped instead, as its first bracket closes before the end.
                _expression = _expression.Length == 0 ? "−"
                    : _expression.StartsWith("−(") && _expression.EndsWith(")")
                        && _expression[2..^1].Aggregate(0, (depth, c) => depth < 0 ? depth : depth + (c == '(' ? 1 : c == ')' ? -1 : 0)) >= 0
                        ? _expression[2..^1]
                    : $"−({_expression})";
                break;
            case "equals":
                // Commit refreshes the display itself, so the common UpdateCalc at the end is
                // skipped.
                Commit();
                return;
            default:
                // Digits, operators, brackets and function openers are appended without
                // validation; errors show up only when the expression is evaluated.
                _expression += input;
                break;
        }
        UpdateCalc();
    }

    /// <summary>
    /// Live preview after each edit. A previous commit error is hidden. On a MathException the last
    /// result text stays on screen but is greyed, so an unfinished expression such as "2+" keeps
    /// showing the earlier value.
    /// </summary>
    private void UpdateCalc()
    {
        CalcExpression.Text = _expression;
        CalcError.Visibility = Visibility.Collapsed;
        if (_expression.Length == 0)
        {
            CalcResult.Text = "0";
            CalcResult.SetResourceReference(ForegroundProperty, "Text3Brush");
            return;
        }
        try
        {
            // Format's hyphen minus is replaced with the Unicode minus so the result matches the
            // keypad's symbols.
            CalcResult.Text = Calculator.Format(Calculator.Evaluate(_expression)).Replace("-", "−");
            CalcResult.SetResourceReference(ForegroundProperty, "TextBrush");
        }
        catch (MathException)
        {
            CalcResult.SetResourceReference(ForegroundProperty, "Text3Brush");
        }
    }

    private void Commit()
    {
        // Pressing equals on an empty expression does nothing.
        if (_expression.Length == 0) return;
        try
        {
            string result = Calculator.Format(Calculator.Evaluate(_expression)).Replace("-", "−");
            // The new entry goes to the front, then the list is trimmed from the end to
            // HistoryLimit.
            _history.Insert(0, (_expression, result));
            if (_history.Count > HistoryLimit) _history.RemoveAt(_history.Count - 1);
            // The result becomes the new expression so calculation can continue from it. Any
            // spaces in the formatted result are removed so it stays a single token.
            _expression = result.Replace(" ", "");
            UpdateCalc();
            // В строке выражения остаётся вычисленное выражение со знаком «равно».
            CalcExpression.Text = _history[0].Expression + " =";
            Pulse(CalcResult);
            RenderHistory();
        }
        catch (MathException thrown)
        {
            // Errors are shown in words only on commit, not during live typing.
            CalcError.Text = thrown.Message;
            CalcError.Visibility = Visibility.Visible;
            Pulse(CalcError);
        }
    }

    /// <summary>Строки истории — кнопки «взять результат»: в строку выражения перенесётся только он сам.</summary>
    private void RenderHistory()
    {
        // The list is rebuilt from scratch on every change, so it always mirrors _history.
        CalcHistory.Children.Clear();
        if (_history.Count == 0)
        {
            CalcHistory.Children.Add(Themed(new TextBlock
            {
                Text = "Здесь появятся вычисления", FontSize = 12.5, Margin = new Thickness(2, 0, 0, 0),
            }, ForegroundProperty, "Text3Brush"));
            return;
        }

        foreach ((string expression, string result) in _history)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The result column sizes to its content, and the expression in the star column is
            // trimmed with an ellipsis when the row is too narrow.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(Themed(new TextBlock
            {
                Text = expression + " =", FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis,
            }, ForegroundProperty, "Text2Brush"));
            var value = Themed(new TextBlock
            {
                Text = result, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0),
            }, ForegroundProperty, "TextBrush");
            Grid.SetColumn(value, 1);
            row.Children.Add(value);

            var button = new Button
            {
                Style = (Style)FindResource("SidebarItem"), Content = row,
                ToolTip = "Взять результат", Margin = new Thickness(0, 0, 0, 2),
            };
            // Choosing a row copies only its result, with spaces removed as in Commit, and
            // replaces the current expression.
            string captured = result.Replace(" ", "");
            button.Click += (_, _) => { _expression = captured; UpdateCalc(); Focus(); };
            CalcHistory.Children.Add(button);
        }
        // Only the top row, which is the newest entry, is animated.
        MainWindow.FadeIn((FrameworkElement)CalcHistory.Children[0], fromY: 6);
    }

    private void Root_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typing is passed through when another tool is showing or a TextBox has focus, so the
        // fraction, percent and equation fields still receive their characters.
        if (CalcPanel.Visibility != Visibility.Visible || Keyboard.FocusedElement is TextBox) return;
        if (e.Text.Length != 1) return;

        // ASCII keys are mapped to display symbols: '.' and ',' both give the decimal comma, '-'
        // gives the Unicode minus, '*' gives ×, and '/' or ':' gives ÷. Any other character is
        // ignored.
        string? token = e.Text[0] switch
        {
            >= '0' and <= '9' or ',' => e.Text,
            '.' => ",",
            '+' => "+",
            '-' => "−",
            '*' => "×",
            '/' or ':' => "÷",
            '^' => "^",
            '(' => "(",
            ')' => ")",
            '%' => "%",
            '=' => "equals",
            _ => null,
        };
        if (token == null) return;
        // Marking the event handled stops the character from reaching other elements after it has
        // been used as calculator input.
        e.Handled = true;
        Press(token);
    }

    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the panel from any tool, even while a text box has focus.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        if (CalcPanel.Visibility != Visibility.Visible || Keyboard.FocusedElement is TextBox) return;

        // Enter evaluates, Backspace deletes backwards, and Delete clears the whole expression.
        string? token = e.Key switch { Key.Enter => "equals", Key.Back => "back", Key.Delete => "clear", _ => null };
        if (token == null) return;
        e.Handled = true;
        Press(token);
    }

    // --- Дроби --------------------------------------------------------------------------------

    private void Fraction_Changed(object sender, RoutedEventArgs e) => UpdateFraction();

    /// <exception cref="MathException">не целое число в полях дроби</exception>
    private static BigInteger ParseInt(string text, BigInteger fallback)
    {
        // The Unicode minus becomes ASCII '-' so BigInteger can parse "−3". Empty text returns the
        // fallback: 0 for the whole part and numerator, 1 for the denominator.
        text = text.Trim().Replace('−', '-');
        if (text.Length == 0) return fallback;
        return BigInteger.TryParse(text, out BigInteger value)
            ? value : throw new MathException("В дробях — только целые числа");
    }

    /// <summary>
    /// Empty fields fall back to their defaults, so a bare whole part of 2 is read as FromMixed(2,
    /// 0, 1).
    /// </summary>
    private Fraction ReadFraction(TextBox whole, TextBox numerator, TextBox denominator)
        => Fraction.FromMixed(ParseInt(whole.Text, 0), ParseInt(numerator.Text, 0), ParseInt(denominator.Text, 1));

    private FractionOp CurrentFractionOp()
    {
        // The first checked radio button's Tag is parsed as a FractionOp. If none is checked, Add
        // is used.
        foreach (UIElement child in FractionOps.Children)
            if (child is RadioButton { IsChecked: true, Tag: string tag }) return Enum.Parse<FractionOp>(tag);
        return FractionOp.Add;
    }

    private void UpdateFraction()
    {
        if (!_isReady) return;
        FractionSteps.Children.Clear();
        try
        {
            // A parse error in any field and any MathException from the solver both end in the
            // catch, which shows "?" and the message.
            Fraction a = ReadFraction(WholeA, NumA, DenA), b = ReadFraction(WholeB, NumB, DenB);
            (Fraction answer, string steps) = StepSolver.Fractions(a, b, CurrentFractionOp());
            FractionResult.Content = Stacked(answer, 26);
            string extra = "";
            // The mixed form is added only for improper non-integer results, e.g. 7/3 but not 2/3
            // or 6/3.
            if (!answer.IsInteger && BigInteger.Abs(answer.Numerator) > answer.Denominator)
                extra = $"= {answer.ToMixedString()}   ";
            // A decimal approximation always follows, with the Unicode minus sign.
            FractionExtra.Text = $"{extra}≈ {Calculator.Format(answer.ToDouble()).Replace("-", "−")}";
            foreach (FrameworkElement line in AnswerRenderer.Render(steps))
                FractionSteps.Children.Add(line);
            Pulse((FrameworkElement)FractionResult.Content);
        }
        catch (MathException thrown)
        {
            FractionResult.Content = Themed(new TextBlock
                { Text = "?", FontSize = 30, FontWeight = FontWeights.SemiBold }, ForegroundProperty, "Text3Brush");
            FractionExtra.Text = thrown.Message;
        }
    }

    /// <summary>Дробь в столбик, а не «1/2» — так её читают в тетради.</summary>
    private static FrameworkElement Stacked(Fraction value, double size)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Integers are drawn as a single number 8 units larger than the fraction digits.
        if (value.IsInteger)
        {
            row.Children.Add(Themed(new TextBlock
                { Text = value.ToString(), FontSize = size + 8, FontWeight = FontWeights.SemiBold },
                ForegroundProperty, "AccentTextBrush"));
            return row;
        }
        // The sign is drawn beside the bar, and the numerator is drawn as its absolute value, so
        // the column shows only magnitudes.
        if (value.Numerator.Sign < 0)
            row.Children.Add(Themed(new TextBlock
            {
                Text = "−", FontSize = size, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            }, ForegroundProperty, "AccentTextBrush"));
        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(Themed(new TextBlock
            { Text = BigInteger.Abs(value.Numerator).ToString(), FontSize = size, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
            ForegroundProperty, "AccentTextBrush"));
        // The bar's MinWidth equals the font size, so short numbers still get a visible bar.
        column.Children.Add(Themed(new Border { Height = 2.5, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 3, 0, 3), MinWidth = size },
            BackgroundProperty, "AccentBrush"));
        column.Children.Add(Themed(new TextBlock
            { Text = value.Denominator.ToString(), FontSize = size, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
            ForegroundProperty, "AccentTextBrush"));
        row.Children.Add(column);
        return row;
    }

    private void Decimal_Changed(object sender, TextChangedEventArgs e) => UpdateDecimal();

    private void UpdateDecimal()
    {
        if (!_isReady) return;
        try
        {
            Fraction value = Fraction.FromDecimal(DecimalBox.Text);
            // Integers and proper fractions are shown alone; improper ones also show the mixed
            // form.
            DecimalResult.Text = value.IsInteger || BigInteger.Abs(value.Numerator) < value.Denominator
                ? value.ToString() : $"{value} = {value.ToMixedString()}";
            DecimalResult.SetResourceReference(ForegroundProperty, "AccentTextBrush");
        }
        catch (MathException thrown)
        {
            DecimalResult.Text = thrown.Message;
            DecimalResult.SetResourceReference(ForegroundProperty, "Text3Brush");
        }
    }

    // --- Проценты -----------------------------------------------------------------------------

    private void Percent_Changed(object sender, RoutedEventArgs e) => UpdatePercents();

    private void UpdatePercents()
    {
        if (!_isReady) return;
        // p percent of n, e.g. P1 = 15 and N1 = 200 gives 30. An empty or invalid field gives a
        // dash.
        SetResult(R1, TryNumber(P1.Text) is double p && TryNumber(N1.Text) is double n
            ? Calculator.Format(n * p / 100) : null);
        // What percent a is of b, e.g. 30 of 200 gives "15 %". A zero b gives a dash instead of
        // dividing.
        SetResult(R2, TryNumber(A2.Text) is double a && TryNumber(B2.Text) is double b && b != 0
            ? Calculator.Format(a / b * 100) + " %" : null);

        // Increase is chosen when the first ChangeModes radio button is checked; any other state
        // counts as a decrease.
        bool increase = ChangeModes.Children.Count > 0 && ChangeModes.Children[0] is RadioButton { IsChecked: true };
        if (TryNumber(N3.Text) is double number && TryNumber(P3.Text) is double pct)
        {
            // For 200 and 15 %, delta is 30, so an increase gives 230 and a decrease gives 170.
            // The hint repeats the delta and its inputs.
            double delta = number * pct / 100;
            SetResult(R3, Calculator.Format(increase ? number + delta : number - delta));
            R3Hint.Text = $"{(increase ? "Прибавили" : "Отняли")} {Calculator.Format(delta)} — это {Calculator.Format(pct)} % от {Calculator.Format(number)}";
        }
        else
        {
            SetResult(R3, null);
            R3Hint.Text = "";
        }
    }

    /// <summary>Результат по месту; неизменившийся текст не перерисовывается и не мигает.</summary>
    private static void SetResult(TextBlock target, string? value)
    {
        // A null value shows an em dash in the muted brush; real values use the accent brush.
        string text = (value ?? "—").Replace("-", "−");
        // Unchanged rows are left alone, so editing one percent field does not replay the pulse
        // animation on the others.
        if (target.Text == text) return;
        target.Text = text;
        target.SetResourceReference(ForegroundProperty, value == null ? "Text3Brush" : "AccentTextBrush");
        Pulse(target);
    }

    // --- Уравнения ----------------------------------------------------------------------------

    private void Equation_Changed(object sender, RoutedEventArgs e) => UpdateEquation();

    private void UpdateEquation()
    {
        if (!_isReady) return;
        // The quadratic form is chosen when the second EquationKinds radio button is checked; any
        // other state gives the linear form.
        bool quadratic = EquationKinds.Children.Count > 1 && EquationKinds.Children[1] is RadioButton { IsChecked: true };
        EquationFormula.Text = quadratic ? "ax² + bx + c = 0" : "ax + b = c";

        EquationSteps.Children.Clear();
        double? a = TryNumber(EqA.Text), b = TryNumber(EqB.Text), c = TryNumber(EqC.Text);
        // Any coefficient that is blank or does not evaluate shows the fill-in hint instead of
        // running the solver.
        if (a == null || b == null || c == null)
        {
            EquationSteps.Children.Add(Themed(new TextBlock
                { Text = "Заполни a, b и c — решение появится здесь.", FontSize = 13.5 }, ForegroundProperty, "Text3Brush"));
            return;
        }
        try
        {
            string solution = quadratic ? StepSolver.Quadratic(a.Value, b.Value, c.Value) : StepSolver.Linear(a.Value, b.Value, c.Value);
            List<FrameworkElement> lines = AnswerRenderer.Render(solution);
            for (int i = 0; i < lines.Count; i++)
            {
                EquationSteps.Children.Add(lines[i]);
                // The step lines fade in one after another 40 ms apart, e.g. the fourth line
                // starts at 120 ms.
                MainWindow.FadeIn(lines[i], fromY: 6, delayMs: i * 40);
            }
        }
        catch (MathException thrown)
        {
            // A MathException from the solver is shown as a single line in the error brush in
            // place of the steps.
            EquationSteps.Children.Add(Themed(new TextBlock { Text = thrown.Message, FontSize = 13.5 }, ForegroundProperty, "ErrorBrush"));
        }
    }
}
