namespace Lordemex.SharedLogic.Network;

/// <summary>Error codes carried by ErrorDto.Code. 2020 (account not activated) is fixed by the login flow.</summary>
public enum ErrorCode
{
    InvalidPayload = 1001,
    Unauthorized = 1002,
    RateLimited = 1003,
    InternalError = 1004,
    ActivationCodeNotFound = 2001,
    ActivationCodeAlreadyUsed = 2002,
    QqMismatch = 2003,
    AccountAlreadyBoundActivation = 2004,
    UsernameAlreadyTaken = 2005,
    PasswordFormatInvalid = 2006,
    InviteCodeInvalid = 2007,
    RegisterPersistFailed = 2008,
    LoginAccountNotFound = 2017,
    LoginPasswordWrong = 2018,
    LoginAccountBanned = 2019,
    LoginAccountNotActivated = 2020,
    BindActivationAccountAlreadyActivated = 2021,
}
