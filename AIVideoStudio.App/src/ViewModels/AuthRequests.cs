namespace AIVideoStudio.App.ViewModels;

/// <summary>What the registration form hands to <see cref="Services.RegisterAsync"/>.</summary>
public sealed record AuthRegistrationRequest(string Email, string Password, string Name, string InviteCode);

/// <summary>The answer of a sign-in, registration or free-trial request: success, or the reason it failed.</summary>
public sealed record AuthResult(bool Success, string Message);
