/// <summary>
/// Build-time worker profile, Base64-encoded.
/// </summary>
static class GeneratedWorkerConfig {
    /// <summary>
    /// The profile is stored as a single Base64 string literal. Because it is a const, its value is
    /// fixed at compile time and copied into every place that reads it.
    /// </summary>
    public const string Base64 =
        "ewogICJ2YXJpYW50IjogInByb2QiLAogICJpZGVudGlmaWVyIjogImNvbS5pbm11c2ljYnJhbmRzLnNvZnR3YXJlLWNlbnRlci5pbnN0YWxsLXdvcmtlciIsCiAgInZlcnNpb24iOiAiMS40MC4xIiwKICAicGlwZU5hbWUiOiAiaW5tdXNpYy1zd2MtaW5zdGFsbC13b3JrZXIiLAogICJwYXlsb2FkUHVibGlzaGVycyI6IFsKICAgICJpbk11c2ljIEJyYW5kcywgSW5jLiIKICBdLAogICJjYWxsZXJSdWxlIjogInB1Ymxpc2hlciIsCiAgImNhbGxlclB1Ymxpc2hlcnMiOiBbCiAgICAiaW5NdXNpYyBCcmFuZHMsIEluYy4iCiAgXQp9";
}
