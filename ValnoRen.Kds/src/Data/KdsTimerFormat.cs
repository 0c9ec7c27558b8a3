namespace ValnoRen.Data;

/// <summary>Taymer ko‘rinishi — <see cref="MmSs"/> yoki <see cref="Min"/>.</summary>
public enum KdsTimerFormat { MmSs, Min }
