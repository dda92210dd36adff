using System;

/// <summary>
/// Values are const, so they can appear in attribute arguments, which accept only compile-time
/// constants.
/// </summary>
class VersionNo
{
    internal const string Company = "MeltaTra Ltd";
    internal const string Product = "MeltaTra";
    internal const string Copyright = @"Copyright (C) 2016 MeltaTra Ltd";
    /// <summary>
    /// Four dot-separated numeric parts, the form the .NET version attributes accept.
    /// </summary>
    internal const string ProductVersion = "2016.1.0.4011";
    internal const string FileVersion = "2016.1.0.4011";

    /// <summary>
    /// Inside VersionNo, the plain name Guid means this nested class and hides System.Guid, so code
    /// here must write System.Guid for the framework type.
    /// </summary>
    internal class Guid
    {
        internal const string Client = "a8388876-8fb6-438f-9a60-b5ebe793409a";
        internal const string Server = "edf32e40-d8ff-4e9d-aa4c-716b0fa53ea2";
        internal const string UI = "073bc63d-fcdc-4e64-81c2-0ccf1318043d";
        internal const string VisualStudio = "9cf7adb2-9326-4a21-96f8-708d015b3c86";
        internal const string PluginEmail = "108bafcd-9fab-4059-a0f0-fdd61fff58d1";
        internal const string PluginFTP = "e4d9c31c-2c9a-4402-a294-2d45384435f9";
        internal const string PluginGemini = "c6d78bc1-6177-4a90-b2c6-0e931f281d2e";
        internal const string PluginJira = "f58cb1b2-cc58-4eaf-b14f-becd3557882e";
        internal const string PluginShadowFolder = "0d370372-66ee-4d6b-a0aa-c305417ba204";
        internal const string FTPClient = "dd59e85a-ab2d-44c8-868b-61942e279122";
        internal const string FTPServer = "9f74549f-096e-40f1-b58f-71f313c12527";
        internal const string OnTimeClient = "af3c670e-411f-4ee5-82a6-f6863aa79f0d";
        internal const string OnTimeServer = "e844b803-4cd8-42f0-8d0a-120ea84b37da";

    }
}
