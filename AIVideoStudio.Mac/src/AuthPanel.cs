/*
 * Builds the two authentication forms as Avalonia control trees and leaves what a submit does to
 * the delegates the caller passes in. Each Build overload creates its inputs, one status block and
 * its buttons, wires the clicks and stacks everything through Form, Field and Actions. Every
 * request goes through Run, which disables that form's busy buttons, awaits the caller's task,
 * shows the returned or thrown message and then re-enables the buttons. Show is the one place that
 * sets the status text and its normal or error colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AIVideoStudio.App.ViewModels;

namespace AIVideoStudio.Mac;

/// <summary>
/// The sign-in and registration forms of the authentication window (MainWindow.ShowAuthentication).
/// The window decides what a submit does; the panel collects the fields, keeps the buttons
/// disabled while a request runs and shows the request's message.
/// </summary>
internal static class AuthPanel
{
    /// <summary>Sign-in form: email and password, a switch to registration and the free trial.</summary>
    public static Control Build(bool registration, string email,
        Func<Action<string>?, string, string, Task<AuthResult>> onAction,
        Action onSwitch, Func<Task<AuthResult>> onFreeTrial)
    {
        // The email box is prefilled with the email the caller passes in.
        var emailBox = Input("AuthEmail", "邮箱", email);
        var password = Input("AuthPassword", "密码", "", secret: true);
        var status = Status();
        var submit = Primary("AuthSubmit", "登录");
        var trial = Secondary("AuthFreeTrial", "免费试用");
        var switchMode = Secondary("AuthSwitchToRegister", "没有账号？注册");
        // Run disables these three together, so no second request or mode switch can start while
        // one is pending.
        Control[] busy = [submit, trial, switchMode];
        // IsDefault lets Enter in either text box trigger the submit button.
        submit.IsDefault = true;
        // The progress callback posts each line to the UI thread, so lines reported from a
        // background thread can still update the status block; they use the normal colour and are
        // replaced by the final result when Run finishes. Null box text is sent as an empty
        // string.
        submit.Click += async (_, _) => await Run(busy, status, () =>
            onAction(line => Avalonia.Threading.Dispatcher.UIThread.Post(() => Show(status, line, false)),
                emailBox.Text ?? "", password.Text ?? ""));
        trial.Click += async (_, _) => await Run(busy, status, onFreeTrial);
        // Switching calls the caller's handler directly, with no status message.
        switchMode.Click += (_, _) => onSwitch();
        return Form(registration ? "注册" : "登录冒泡AI",
            Field("邮箱", emailBox), Field("密码", password), status,
            Actions(switchMode, trial, submit));
    }

    /// <summary>
    /// Registration form: email, password twice, name and the administrator's invite code; it
    /// submits only after the user agreement is ticked.
    /// </summary>
    public static Control Build(bool registration, string email,
        Func<string, string, string, string, Task<AuthResult>> onRegister,
        Action onSwitch, Func<Task> onAgreement)
    {
        var emailBox = Input("AuthRegisterEmail", "邮箱", email);
        var password = Input("AuthRegisterPassword", "至少 8 位", "", secret: true);
        var confirm = Input("AuthRegisterConfirm", "再次输入密码", "", secret: true);
        var name = Input("AuthRegisterName", "称呼", "");
        var invite = Input("AuthRegisterInvite", "管理员提供的邀请码", "");
        var agreement = new CheckBox { Name = "AuthAgreement", Content = "我已阅读并同意", Foreground = Brush.Parse("#C9CED8") };
        var agreementLink = Secondary("AuthAgreementOpen", "《用户协议》");
        agreementLink.Click += async (_, _) => await onAgreement();
        var status = Status();
        var submit = Primary("AuthRegisterSubmit", "注册");
        var switchMode = Secondary("AuthSwitchToLogin", "已有账号？登录");
        // This form has no trial button, so only submit and the switch are locked while a
        // registration runs.
        Control[] busy = [submit, switchMode];
        submit.IsDefault = true;
        submit.Click += async (_, _) =>
        {
            // Both checks run before Run, so a failed check shows a red message and sends no
            // request. The password check comes first, so when both fail only the mismatch is
            // reported.
            if (password.Text != confirm.Text) { Show(status, "两次输入的密码不一致。", true); return; }
            if (agreement.IsChecked != true) { Show(status, "请先阅读并勾选同意《用户协议》。", true); return; }
            await Run(busy, status, () => onRegister(emailBox.Text ?? "", password.Text ?? "", name.Text ?? "", invite.Text ?? ""));
        };
        switchMode.Click += (_, _) => onSwitch();
        var agreementRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { agreement, agreementLink } };
        return Form(registration ? "注册冒泡AI" : "登录",
            Field("邮箱", emailBox), Field("密码", password), Field("确认密码", confirm),
            Field("称呼", name), Field("邀请码", invite), agreementRow, status,
            Actions(switchMode, submit));
    }

    /// <summary>Runs one request with the buttons disabled and shows its message; a failure keeps the form for a retry.</summary>
    private static async Task Run(Control[] busy, TextBlock status, Func<Task<AuthResult>> request)
    {
        // The buttons are disabled before the request starts, and the waiting message replaces any
        // earlier message.
        foreach (var control in busy) control.IsEnabled = false;
        Show(status, "请稍候…", false);
        try
        {
            // A returned result uses the error colour only when Success is false.
            var result = await request();
            Show(status, result.Message, !result.Success);
        }
        catch (Exception exception)
        {
            // A thrown exception becomes an error message and does not escape the async click
            // handler.
            Show(status, exception.Message, true);
        }
        finally
        {
            // The buttons are re-enabled after success, failure or an exception, so a failed
            // attempt leaves the form ready for a retry.
            foreach (var control in busy) control.IsEnabled = true;
        }
    }

    private static void Show(TextBlock status, string text, bool error)
    {
        status.Text = text;
        // Error messages use the red brush; every other message uses the same grey as a new status
        // block.
        status.Foreground = Brush.Parse(error ? "#F18487" : "#AAB1C3");
    }

    /// <summary>
    /// A secret input masks each character with a bullet; otherwise PasswordChar keeps its default,
    /// which shows the text as typed.
    /// </summary>
    private static TextBox Input(string name, string watermark, string text, bool secret = false) => new()
    {
        Name = name,
        Text = text,
        Watermark = watermark,
        PasswordChar = secret ? '•' : default,
        MinHeight = 36
    };

    private static TextBlock Status() => new()
    {
        Name = "AuthStatus",
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brush.Parse("#AAB1C3")
    };

    private static Button Primary(string name, string text)
    {
        var button = new Button { Name = name, Content = text, MinHeight = 36, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Apart from the 96-pixel minimum width, the primary style class is the only difference
        // from Secondary.
        button.Classes.Add("primary");
        return button;
    }

    private static Button Secondary(string name, string text) =>
        new() { Name = name, Content = text, MinHeight = 36, HorizontalContentAlignment = HorizontalAlignment.Center };

    private static Control Field(string label, Control input) => new StackPanel
    {
        Spacing = 4,
        Children = { new TextBlock { Text = label, FontSize = 12, Foreground = Brush.Parse("#AAB2C3") }, input }
    };

    private static Control Actions(params Control[] buttons)
    {
        // The row is right-aligned and keeps the caller's order, so passing submit last puts it at
        // the far right.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.AddRange(buttons);
        return row;
    }

    private static Control Form(string title, params Control[] rows)
    {
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(24) };
        // The title is always the first child, followed by the rows in argument order.
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#F2F3F5") });
        panel.Children.AddRange(rows);
        return panel;
    }
}
