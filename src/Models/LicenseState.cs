using System;

namespace renronix.Models;

/// <summary>
/// Сохранённое на диск состояние лицензии: триал и активация ключа.
/// </summary>
public sealed class LicenseState
{
    /// <summary>Текущая версия схемы сохранённого состояния.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Версия схемы, с которой было записано состояние.</summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>
    /// Trial fields and key-activation fields are separate nullable groups, so a saved state can
    /// hold a trial, an activation, both or neither.
    /// </summary>
    public DateTime? TrialStartUtc { get; init; }
    public string? TrialEmail { get; init; }
    public string? LicenseKey { get; init; }
    /// <summary>Lemon Squeezy: ID активированного экземпляра.</summary>
    public string? InstanceId { get; init; }
    /// <summary>Имя устройства, на котором активирована лицензия.</summary>
    public string? DeviceName { get; init; }
    /// <summary>
    /// Every timestamp here is nullable; null means the value was never recorded. CachedValid stays
    /// false until a validation result is stored, so a fresh state never counts as validated.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; init; }
    /// <summary>Время последней успешной проверки на сервере.</summary>
    public DateTime? LastValidatedUtc { get; init; }
    /// <summary>Кешированный результат последней проверки.</summary>
    public bool CachedValid { get; init; }
}
