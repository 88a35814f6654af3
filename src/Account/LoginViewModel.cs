/*
 * Drives a phone-and-password sign-in screen with three modes: password login, registration and
 * password reset. Registration and reset go through send code, verify code and set password steps,
 * tracked in Step. Field validation runs first and writes ErrorText; each remote call then goes
 * through RunAsync, which allows one operation at a time and turns auth errors into messages. A
 * code request records the request id and target phone, verification stores a token, and the final
 * step needs both to match the current phone. Changing mode bumps a generation counter, so
 * IsCurrentFlow drops replies that belong to an earlier flow.
 */
using System.Threading;

namespace PeldeNor.Account;

/// <summary>
/// 登录与注册流程 ViewModel。
/// </summary>
public sealed class LoginViewModel
{
    private readonly AccountSyncCoordinator _coordinator;
    private Mode _currentMode = Mode.PasswordLogin;
    /// <summary>
    /// Bumped on every real mode change. Send and verify capture it before awaiting and compare it
    /// after, so a reply that lands after the user switched modes is ignored.
    /// </summary>
    private int _flowGeneration;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically in RunAsync to reject a second operation while one is
    /// running; IsBusy mirrors it for binding.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Token returned by a successful code check; CompleteRegisterAsync and
    /// CompleteForgotPasswordResetAsync refuse to run without it.
    /// </summary>
    private string? _verificationToken;
    /// <summary>
    /// Id of the last code request, passed back when verifying. It is paired with
    /// _verificationPhone, so a code sent to one number cannot be used after the phone field
    /// changes.
    /// </summary>
    private string? _requestId;
    /// <summary>
    /// Phone number the current _requestId was issued for, compared ordinally with the trimmed
    /// phone field.
    /// </summary>
    private string? _verificationPhone;

    public LoginViewModel(AccountSyncCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public string Phone { get; set; } = "";
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public string Code { get; set; } = "";

    public Mode CurrentMode
    {
        get => _currentMode;
        // Setting the same mode does nothing. Any real change restarts the flow at the phone step
        // and clears code, password, stored request state and messages, but it keeps Phone,
        // ConfirmPassword and the resend countdown.
        set
        {
            if (_currentMode == value) return;
            _currentMode = value;
            _flowGeneration++;
            Step = RegisterStep.Phone;
            Code = "";
            Password = "";
            _verificationToken = null;
            _requestId = null;
            _verificationPhone = null;
            ErrorText = "";
            SuccessText = "";
        }
    }

    public RegisterStep Step { get; private set; } = RegisterStep.Phone;
    public bool IsBusy { get; private set; }
    public string ErrorText { get; private set; } = "";
    public string SuccessText { get; private set; } = "";

    public bool IsSignedIn => _coordinator.Session.IsSignedIn;

    public int SendCodeCountdownSec { get; private set; }

    public string SendCodeButtonText
    {
        get
        {
            // With a countdown of 0 the bare label is shown; with 45 the label gets "(45s)"
            // appended.
            if (SendCodeCountdownSec <= 0) return "发送验证码";
            return $"发送验证码 ({SendCodeCountdownSec}s)";
        }
    }

    /// <summary>
    /// Each call lowers the countdown by one, stops at zero and returns what is left. For example,
    /// 1 becomes 0, and a further call keeps 0, which brings back the plain button label.
    /// </summary>
    public int TickSendCodeCountdown()
    {
        if (SendCodeCountdownSec > 0)
            SendCodeCountdownSec--;
        return SendCodeCountdownSec;
    }

    /// <summary>
    /// True only for exactly 11 ASCII digits; null, embedded spaces or a 10-digit string fail.
    /// </summary>
    public static bool IsValidPhone(string? phone) =>
        phone is { Length: 11 } && AllDigits(phone);

    public static bool IsValidCode(string? code) =>
        code is { Length: 6 } && AllDigits(code);

    /// <summary>
    /// Needs at least 8 characters with at least one letter and one digit. char.IsLetter and
    /// char.IsDigit accept Unicode letters and digits, not only ASCII. For example, "abcdefg1"
    /// passes and "abcdefgh" fails.
    /// </summary>
    public static bool IsValidPassword(string? password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 8) return false;
        var hasLetter = false;
        var hasDigit = false;
        foreach (var c in password)
        {
            if (char.IsLetter(c)) hasLetter = true;
            else if (char.IsDigit(c)) hasDigit = true;
        }
        return hasLetter && hasDigit;
    }

    /// <summary>
    /// ASCII-only check, so full-width or other Unicode digits are rejected here even though
    /// IsValidPassword counts them.
    /// </summary>
    private static bool AllDigits(string s)
    {
        foreach (var c in s)
        {
            if (c is < '0' or > '9') return false;
        }
        return true;
    }

    /// <summary>
    /// Validation runs before RunAsync, so bad input sets ErrorText without touching the busy flag.
    /// Phone is used untrimmed here, so surrounding spaces fail the 11-digit check.
    /// </summary>
    public async Task<bool> SubmitLoginAsync(CancellationToken ct = default)
    {
        if (!IsValidPhone(Phone))
        {
            ErrorText = "请输入 11 位手机号";
            return false;
        }
        if (!IsValidPassword(Password))
        {
            ErrorText = "密码至少 8 位，且需同时含字母和数字";
            return false;
        }

        return await RunAsync(async () =>
            await _coordinator.LoginAsync(Phone, Password, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    public async Task<bool> SendRegisterCodeAsync(CancellationToken ct = default)
    {
        // The mode switch happens first, so the flow is reset and the generation bumped before it
        // is captured. The captured value therefore belongs to the register flow.
        if (CurrentMode != Mode.Register)
            CurrentMode = Mode.Register;
        var phone = Phone.Trim();
        var generation = _flowGeneration;
        if (!IsValidPhone(phone))
        {
            ErrorText = "请输入 11 位手机号";
            return false;
        }
        // Drops an earlier request made for a different number, which also clears the countdown so
        // the new number can get a code at once.
        SyncVerificationPhoneContext(phone);
        // The countdown is still running for this number, so the call is refused without reaching
        // the server.
        if (SendCodeCountdownSec > 0)
        {
            ErrorText = $"验证码发送过快，请 {SendCodeCountdownSec}s 后重试";
            return false;
        }

        return await RunAsync(async () =>
        {
            var resp = await _coordinator.Auth.SendCodeAsync(phone, "set_password", ct).ConfigureAwait(false);
            if (resp is null) return false;
            // Mode or phone changed while waiting; the reply is discarded and state is left
            // untouched.
            if (!IsCurrentFlow(generation, Mode.Register, phone)) return false;
            _requestId = resp.RequestId;
            _verificationPhone = phone;
            // Negative server values are clamped to zero, which allows a resend immediately.
            SendCodeCountdownSec = Math.Max(resp.ResendAfterSec, 0);
            Step = RegisterStep.Code;
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs a prior code request for the same trimmed phone. The stored request id is sent with
    /// the code, and the returned token is kept for CompleteRegisterAsync.
    /// </summary>
    public async Task<bool> VerifyRegisterCodeAsync(CancellationToken ct = default)
    {
        var phone = Phone.Trim();
        var generation = _flowGeneration;
        if (!IsValidCode(Code))
        {
            ErrorText = "请输入 6 位验证码";
            return false;
        }
        if (!HasCodeRequestFor(phone))
        {
            ErrorText = "请先获取验证码";
            return false;
        }

        return await RunAsync(async () =>
        {
            var resp = await _coordinator.Auth
                .VerifyCodeAsync(phone, Code, "set_password", _requestId, ct)
                .ConfigureAwait(false);
            // A reply without a token counts as failure, so Step stays on Code.
            if (resp is null || string.IsNullOrEmpty(resp.VerificationToken)) return false;
            if (!IsCurrentFlow(generation, Mode.Register, phone)) return false;
            _verificationToken = resp.VerificationToken;
            Step = RegisterStep.Password;
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Works like SendRegisterCodeAsync but in ForgotPassword mode and through the reset-code call.
    /// Both flows share _requestId, _verificationPhone and the countdown.
    /// </summary>
    public async Task<bool> SendForgotPasswordCodeAsync(CancellationToken ct = default)
    {
        if (CurrentMode != Mode.ForgotPassword)
            CurrentMode = Mode.ForgotPassword;
        var phone = Phone.Trim();
        var generation = _flowGeneration;
        if (!IsValidPhone(phone))
        {
            ErrorText = "请输入 11 位手机号";
            return false;
        }
        SyncVerificationPhoneContext(phone);
        if (SendCodeCountdownSec > 0)
        {
            ErrorText = $"验证码发送过快，请 {SendCodeCountdownSec}s 后重试";
            return false;
        }

        return await RunAsync(async () =>
        {
            var resp = await _coordinator.Auth.ForgotPasswordSendCodeAsync(phone, ct).ConfigureAwait(false);
            if (resp is null) return false;
            if (!IsCurrentFlow(generation, Mode.ForgotPassword, phone)) return false;
            _requestId = resp.RequestId;
            _verificationPhone = phone;
            SendCodeCountdownSec = Math.Max(resp.ResendAfterSec, 0);
            Step = RegisterStep.Code;
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Works like VerifyRegisterCodeAsync, but with the reset purpose and a ForgotPassword flow
    /// check.
    /// </summary>
    public async Task<bool> VerifyForgotPasswordCodeAsync(CancellationToken ct = default)
    {
        var phone = Phone.Trim();
        var generation = _flowGeneration;
        if (!IsValidCode(Code))
        {
            ErrorText = "请输入 6 位验证码";
            return false;
        }
        if (!HasCodeRequestFor(phone))
        {
            ErrorText = "请先获取验证码";
            return false;
        }

        return await RunAsync(async () =>
        {
            var resp = await _coordinator.Auth
                .VerifyCodeAsync(phone, Code, "forgot_password_reset", _requestId, ct)
                .ConfigureAwait(false);
            if (resp is null || string.IsNullOrEmpty(resp.VerificationToken)) return false;
            if (!IsCurrentFlow(generation, Mode.ForgotPassword, phone)) return false;
            _verificationToken = resp.VerificationToken;
            Step = RegisterStep.Password;
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Final reset step. Checks run in this order: password strength, confirmation match, token,
    /// then a request for the current phone. The first failure sets ErrorText.
    /// </summary>
    public async Task<bool> CompleteForgotPasswordResetAsync(CancellationToken ct = default)
    {
        var phone = Phone.Trim();
        if (!IsValidPassword(Password))
        {
            ErrorText = "密码至少 8 位，且需同时含字母和数字";
            return false;
        }
        if (Password != ConfirmPassword)
        {
            ErrorText = "两次输入的密码不一致";
            return false;
        }
        if (string.IsNullOrEmpty(_verificationToken))
        {
            ErrorText = "请先完成验证码校验";
            return false;
        }
        if (!HasCodeRequestFor(phone))
        {
            ErrorText = "请先获取验证码";
            return false;
        }

        return await RunAsync(async () =>
        {
            var resp = await _coordinator.Auth
                .ResetForgotPasswordAsync(phone, _verificationToken, Password, ct)
                .ConfigureAwait(false);
            // A reply with Reset false is treated the same as no reply.
            if (resp is null || !resp.Reset) return false;
            _verificationToken = null;
            _requestId = null;
            _verificationPhone = null;
            Step = RegisterStep.Done;
            // If the mode actually changes, the setter resets Step to Phone and clears
            // SuccessText, so the success message has to be set after this line.
            CurrentMode = Mode.PasswordLogin;
            SuccessText = "密码已重置，请重新登录";
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the token from VerifyRegisterCodeAsync. After the password is set, it refreshes account
    /// data and submits pending items through the coordinator. If either of those throws, Step
    /// stays at Done while the method returns false with the message.
    /// </summary>
    public async Task<bool> CompleteRegisterAsync(CancellationToken ct = default)
    {
        var phone = Phone.Trim();
        if (!IsValidPassword(Password))
        {
            ErrorText = "密码至少 8 位，且需同时含字母和数字";
            return false;
        }
        if (Password != ConfirmPassword)
        {
            ErrorText = "两次输入的密码不一致";
            return false;
        }
        if (string.IsNullOrEmpty(_verificationToken))
        {
            ErrorText = "请先完成验证码校验";
            return false;
        }
        if (!HasCodeRequestFor(phone))
        {
            ErrorText = "请先获取验证码";
            return false;
        }

        return await RunAsync(async () =>
        {
            var setResp = await _coordinator.Auth.SetPasswordAsync(phone, _verificationToken, Password, ct).ConfigureAwait(false);
            if (setResp is null) return false;
            Step = RegisterStep.Done;
            await _coordinator.RefreshAllAsync(ct).ConfigureAwait(false);
            await _coordinator.SubmitAllPendingAsync(ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Single-call registration: verifies the code and sets the password within one RunAsync, using
    /// the freshly returned token rather than any stored one. It then clears request state and
    /// syncs like CompleteRegisterAsync.
    /// </summary>
    public async Task<bool> SubmitRegisterAsync(CancellationToken ct = default)
    {
        var phone = Phone.Trim();
        if (!IsValidPhone(phone))
        {
            ErrorText = "请输入 11 位手机号";
            return false;
        }
        if (!IsValidCode(Code))
        {
            ErrorText = "请输入 6 位验证码";
            return false;
        }
        if (!IsValidPassword(Password))
        {
            ErrorText = "密码至少 8 位，且需同时含字母和数字";
            return false;
        }
        if (Password != ConfirmPassword)
        {
            ErrorText = "两次输入的密码不一致";
            return false;
        }
        if (!HasCodeRequestFor(phone))
        {
            ErrorText = "请先获取验证码";
            return false;
        }

        return await RunAsync(async () =>
        {
            var verify = await _coordinator.Auth
                .VerifyCodeAsync(phone, Code, "set_password", _requestId, ct)
                .ConfigureAwait(false);
            if (verify is null || string.IsNullOrEmpty(verify.VerificationToken)) return false;
            var setResp = await _coordinator.Auth.SetPasswordAsync(phone, verify.VerificationToken, Password, ct).ConfigureAwait(false);
            if (setResp is null) return false;
            _verificationToken = null;
            _requestId = null;
            _verificationPhone = null;
            Step = RegisterStep.Done;
            await _coordinator.RefreshAllAsync(ct).ConfigureAwait(false);
            await _coordinator.SubmitAllPendingAsync(ct).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Single-call reset counterpart of SubmitRegisterAsync using the reset purpose; on success it
    /// ends in PasswordLogin mode with a success message.
    /// </summary>
    public async Task<bool> SubmitForgotPasswordAsync(CancellationToken ct = default)
    {
        var phone = Phone.Trim();
        if (!IsValidPhone(phone))
        {
            ErrorText = "请输入 11 位手机号";
            return false;
        }
        if (!IsValidCode(Code))
        {
            ErrorText = "请输入 6 位验证码";
            return false;
        }
        if (!IsValidPassword(Password))
        {
            ErrorText = "密码至少 8 位，且需同时含字母和数字";
            return false;
        }
        if (Password != ConfirmPassword)
        {
            ErrorText = "两次输入的密码不一致";
            return false;
        }
        if (!HasCodeRequestFor(phone))
        {
            ErrorText = "请先获取验证码";
            return false;
        }

        return await RunAsync(async () =>
        {
            var verify = await _coordinator.Auth
                .VerifyCodeAsync(phone, Code, "forgot_password_reset", _requestId, ct)
                .ConfigureAwait(false);
            if (verify is null || string.IsNullOrEmpty(verify.VerificationToken)) return false;
            var resetResp = await _coordinator.Auth
                .ResetForgotPasswordAsync(phone, verify.VerificationToken, Password, ct)
                .ConfigureAwait(false);
            if (resetResp is null || !resetResp.Reset) return false;
            _verificationToken = null;
            _requestId = null;
            _verificationPhone = null;
            Step = RegisterStep.Done;
            CurrentMode = Mode.PasswordLogin;
            SuccessText = "密码已重置，请重新登录";
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one remote operation at a time; a second call while busy only sets ErrorText and
    /// returns false. Otherwise messages are cleared and the action's result is returned. The flags
    /// are reset in finally, even when the action throws.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task<bool>> action, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            ErrorText = "操作进行中";
            return false;
        }

        IsBusy = true;
        ErrorText = "";
        SuccessText = "";
        try
        {
            return await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (AccountAuthApiException ex)
        {
            ApplyAuthError(ex);
            return false;
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Keeps request state only when none exists or it belongs to this phone; otherwise it clears
    /// the countdown, request id, token and stored phone. For example, if a code was sent to one
    /// number and the field is edited to another, a countdown of 40 becomes 0.
    /// </summary>
    private void SyncVerificationPhoneContext(string phone)
    {
        if (string.IsNullOrEmpty(_verificationPhone) ||
            string.Equals(_verificationPhone, phone, StringComparison.Ordinal))
            return;
        SendCodeCountdownSec = 0;
        _requestId = null;
        _verificationToken = null;
        _verificationPhone = null;
    }

    /// <summary>
    /// Trims its argument again, so callers may pass raw input. Returns false when there is no
    /// request id or no stored phone.
    /// </summary>
    private bool HasCodeRequestFor(string phone)
    {
        return !string.IsNullOrWhiteSpace(_requestId) &&
               !string.IsNullOrWhiteSpace(_verificationPhone) &&
               string.Equals(_verificationPhone, phone.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares against the live Phone property, so editing the field during an await makes this
    /// false.
    /// </summary>
    private bool IsCurrentFlow(int generation, Mode expectedMode, string phone)
    {
        return generation == _flowGeneration &&
               CurrentMode == expectedMode &&
               string.Equals(Phone.Trim(), phone.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// The mode is set before ErrorText because the CurrentMode setter clears ErrorText. Codes
    /// meaning the number has no password switch to Register, and codes meaning it is already
    /// registered switch to PasswordLogin. Any other code gets its text from AccountAuthErrorCopy.
    /// </summary>
    private void ApplyAuthError(AccountAuthApiException ex)
    {
        switch (ex.Code)
        {
            case "ACCOUNT_PASSWORD_NOT_SET":
            case "ACCOUNT_PASSWORD_LOGIN_REQUIRED":
            case "ACCOUNT_FORGOT_PASSWORD_REGISTER_REQUIRED":
                CurrentMode = Mode.Register;
                ErrorText = "该手机号还未注册，请在下方填写完成注册";
                break;
            case "ACCOUNT_PASSWORD_ALREADY_SET":
            case "ACCOUNT_REGISTER_ALREADY_COMPLETED":
                CurrentMode = Mode.PasswordLogin;
                ErrorText = "该手机号已注册，请直接登录或找回密码";
                break;
            default:
                ErrorText = AccountAuthErrorCopy.Resolve(ex.Code, ex.Message);
                break;
        }
    }

    public enum Mode
    {
        PasswordLogin,
        Register,
        ForgotPassword
    }

    public enum RegisterStep
    {
        Phone,
        Code,
        Password,
        Done
    }
}
