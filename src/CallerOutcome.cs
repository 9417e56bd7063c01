/// <summary>
/// Carries a caller check's result: flag, reason, code defaulting "caller-untrusted".
/// </summary>
internal sealed class CallerOutcome {
    public bool Trusted;
    public string Reason;
    public string Code = "caller-untrusted";
}
