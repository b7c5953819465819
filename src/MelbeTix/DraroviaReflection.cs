#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace MelbeTix {

  /// <summary>Holder for reflection information generated from drarovia.proto</summary>
  public static class DraroviaReflection {

    /// <summary>
    /// This field is assigned only once, at the end of the static constructor, and is never
    /// reassigned afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    /// <summary>
    /// Every read returns the single instance built above. Callers that compare descriptors by
    /// reference can rely on that, because no second instance is ever created.
    /// </summary>
    public static pbr::FileDescriptor Descriptor => descriptor;

    /// <summary>
    /// The static constructor runs once, before the first read of Descriptor, and the runtime keeps
    /// other threads waiting until it finishes. If any step below throws, later reads of this type
    /// raise TypeInitializationException instead of returning a half-built descriptor.
    /// </summary>
    static DraroviaReflection() {
      // The concatenated text is one serialized file descriptor in base64. The breaks between the
      // string pieces carry no meaning, but changing any character can make FromBase64String throw
      // FormatException or yield bytes that no longer parse as a descriptor. Either way startup
      // fails through the static constructor.
      byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "Cg9uZXRwb2xpY2UucHJvdG8SCW5ldHBvbGljZRofZ29vZ2xlL3Byb3RvYnVm", 
          "L3RpbWVzdGFtcC5wcm90byIHCgVFbXB0eSIvCg1TdGF0dXNSZXF1ZXN0Eg4K", 
          "BnN0YXR1cxgBIAEoBRIOCgZwZXJpb2QYAiABKAEiQwoLU3RhdHVzUmVwbHkS", 
          "DgoGc3RhdHVzGAEgASgFEg4KBnBlcmlvZBgCIAEoARIUCgxzdGVhbHRoX21v", 
          "ZGUYAyABKAgiPQoHUHJvZmlsZRIMCgRuYW1lGAEgASgJEiQKBGRhdGEYAiAB", 
          "KAsyFi5uZXRwb2xpY2UuUHJvZmlsZURhdGEiNAoMTGlzdFByb2ZpbGVzEiQK", 
          "CHByb2ZpbGVzGAEgAygLMhIubmV0cG9saWNlLlByb2ZpbGUi9QIKC1Byb2Zp", 
          "bGVEYXRhEhEKCWlkUHJvZmlsZRgBIAEoBRITCgtndWlkUHJvZmlsZRgCIAEo", 
          "CRIMCgROYW1lGAMgASgJEhEKCVJvc1JlZXN0chgEIAEoCBIPCgdGZWRlcmFs", 
          "GAUgASgIEicKB0lsbGVnYWwYBiABKAsyFi5uZXRwb2xpY2UuSWxsZWdhbERh", 
          "dGESJQoGU29jaWFsGAcgASgLMhUubmV0cG9saWNlLlNvY2lhbERhdGESEgoK", 
          "VW5jYXRlZ29yeRgIIAEoCBIPCgdEeW5hbWljGAkgASgIEjUKDk5vbkVkdWNh", 
          "dGlvbmFsGAogASgLMh0ubmV0cG9saWNlLk5vbkVkdWNhdGlvbmFsRGF0YRIj", 
          "CgVPdGhlchgLIAEoCzIULm5ldHBvbGljZS5PdGhlckRhdGESEgoKSXNTdGFu", 
          "ZGFydBgMIAEoCBISCgpTYWZlU2VhcmNoGA0gASgIEhMKC1N0ZWFsdGhNb2Rl", 
          "GA4gASgIIjoKC0lsbGVnYWxEYXRhEisKCmNhdGVnb3JpZXMYASADKAsyFy5u", 
          "ZXRwb2xpY2UuQ2F0ZWdvcnlEYXRhIjkKClNvY2lhbERhdGESKwoKY2F0ZWdv", 
          "cmllcxgBIAMoCzIXLm5ldHBvbGljZS5DYXRlZ29yeURhdGEiQQoSTm9uRWR1", 
          "Y2F0aW9uYWxEYXRhEisKCmNhdGVnb3JpZXMYASADKAsyFy5uZXRwb2xpY2Uu", 
          "Q2F0ZWdvcnlEYXRhIjgKCU90aGVyRGF0YRIrCgpjYXRlZ29yaWVzGAEgAygL", 
          "MhcubmV0cG9saWNlLkNhdGVnb3J5RGF0YSJNCgxDYXRlZ29yeURhdGESEgoK", 
          "aWRDYXRlZ29yeRgBIAEoBRIMCgRjdWlkGAIgASgFEg0KBWJsb2NrGAMgASgI", 
          "EgwKBG5hbWUYBCABKAkiJQoOUHJvZmlsZURlZmF1bHQSEwoLZ3VpZFByb2Zp", 
          "bGUYASABKAkiLAoJTG9naW5EYXRhEg0KBWxvZ2luGAEgASgJEhAKCHBhc3N3", 
          "b3JkGAIgASgJIiwKC0xvZ2luUmVzdWx0EgwKBGNvZGUYASABKAUSDwoHbWVz", 
          "c2FnZRgCIAEoCSJdCgxSZWdpc3RlckRhdGESDAoEbmljaxgBIAEoCRIMCgRu", 
          "YW1lGAIgASgJEhAKCGxhc3ROYW1lGAMgASgJEg0KBWVtYWlsGAQgASgJEhAK", 
          "CHBhc3N3b3JkGAUgASgJIi8KDlJlZ2lzdGVyUmVzdWx0EgwKBGNvZGUYASAB", "KAUSDwoHbWVzc2FnZRgCIAEoCSLMAQoLTGljZW5zZUluZm8SMwoGcmVzdWx0", "GAEgASgOMiMubmV0cG9saWNlLkVudW1FeHBpcmF0aW9uRGF0ZVJlc3VsdBIO", "CgZOdW1iZXIYAiABKAUSEAoIV29ya0RheXMYAyABKAUSDwoHSXNUcmlhbBgE", "IAEoCBISCgpTbG90c0NvdW50GAUgASgFEhEKCVNsb3RzTGVmdBgGIAEoBRIu", "CgpDcmVhdGVEYXRlGAcgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFt", "cCIbCglMaWNlbnNlSUQSDgoGTnVtYmVyGAEgASgFIjcKDExpc3RMaWNlbnNl", "cxInCgdsaWNlbnNlGAEgAygLMhYubmV0cG9saWNlLkxpY2Vuc2VJbmZvIiUK", "Dkxpc3RVcmxQcm9maWxlEhMKC2d1aWRQcm9maWxlGAEgASgJIjcKD0xpc3RV", "cmxSZXNwb25zZRIkCghsaXN0VXJscxgBIAMoCzISLm5ldHBvbGljZS5MaXN0", "VVJMImAKB0xpc3RVUkwSIwoHZW51bVVSTBgBIAEoDjISLm5ldHBvbGljZS5F", "bnVtVVJMEgsKA3VybBgCIAEoCRIRCglzdGFydFRpbWUYAyABKAMSEAoIc3Rv", "cFRpbWUYBCABKAMiXQoKTGlzdFVybEFkZBIqCgdwcm9maWxlGAEgASgLMhku", "bmV0cG9saWNlLkxpc3RVcmxQcm9maWxlEiMKB3VybERhdGEYAiABKAsyEi5u", "ZXRwb2xpY2UuTGlzdFVSTCJICg1MaXN0VXJsUmVtb3ZlEioKB3Byb2ZpbGUY", "ASABKAsyGS5uZXRwb2xpY2UuTGlzdFVybFByb2ZpbGUSCwoDdXJsGAIgASgJ", "IiMKEFZlcnNpb25OZXRQb2xpY2USDwoHdmVyc2lvbhgBIAEoCSI5ChNQZW5k", "aW5nVW5ibG9ja1JlcGx5EhIKCmhhc1BlbmRpbmcYASABKAgSDgoGZG9tYWlu", "GAIgASgJIiAKD1NhdmVkTG9naW5SZXBseRINCgVsb2dpbhgBIAEoCSJ1Cg5K", "b3VybmFsUmVxdWVzdBIoCgRmcm9tGAEgASgLMhouZ29vZ2xlLnByb3RvYnVm", "LlRpbWVzdGFtcBImCgJ0bxgCIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1l", "c3RhbXASEQoJbWF4X2NvdW50GAMgASgFIowBCg1Kb3VybmFsUmVjb3JkEgwK", "BHVzZXIYASABKAkSDAoEaG9zdBgCIAEoCRIMCgRwYWdlGAMgASgJEigKBHRp", "bWUYBCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEg8KB2FsbG93", "ZWQYBSABKAgSFgoOY2F0ZWdvcnlfbmFtZXMYBiABKAkiOQoMSm91cm5hbFJl", "cGx5EikKB3JlY29yZHMYASADKAsyGC5uZXRwb2xpY2UuSm91cm5hbFJlY29y", "ZCJUCg1GaWxlRXh0ZW5zaW9uEgoKAmlkGAEgASgFEhQKDGZpbGVfdHlwZV9p", "ZBgCIAEoBRIMCgRuYW1lGAMgASgJEhMKC2Rlc2NyaXB0aW9uGAQgASgJIlIK", "CEZpbGVUeXBlEgoKAmlkGAEgASgFEgwKBG5hbWUYAiABKAkSLAoKZXh0ZW5z", "aW9ucxgDIAMoCzIYLm5ldHBvbGljZS5GaWxlRXh0ZW5zaW9uIjkKDkZpbGVU", "eXBlc1JlcGx5EicKCmZpbGVfdHlwZXMYASADKAsyEy5uZXRwb2xpY2UuRmls", "ZVR5cGUiLwoWQmxvY2tlZEV4dGVuc2lvbnNSZXBseRIVCg1leHRlbnNpb25f", "aWRzGAEgAygFIksKHFNhdmVCbG9ja2VkRXh0ZW5zaW9uc1JlcXVlc3QSFAoM", "Z3VpZF9wcm9maWxlGAEgASgJEhUKDWV4dGVuc2lvbl9pZHMYAiADKAUifAoR", "VXBkYXRlU3RhdHVzUmVwbHkSEQoJc3VwcG9ydGVkGAEgASgIEg0KBXN0YXRl", "GAIgASgFEg8KB3ZlcnNpb24YAyABKAkSEwoLaXNfY3JpdGljYWwYBCABKAgS", "DQoFZm91bmQYBSABKAgSEAoIcHJvZ3Jlc3MYBiABKAUiJgoUVXBkYXRlQ29u", "ZmlybVJlcXVlc3QSDgoGYWNjZXB0GAEgASgIKlAKGEVudW1FeHBpcmF0aW9u", "RGF0ZVJlc3VsdBIICgREb25lEAASCQoFRXJyb3IQARINCglOb0xpY2Vuc2UQ", "AhIQCgxOZXR3b3JrRXJyb3IQAyoxCgdFbnVtVVJMEhIKDlVybEluQmxhY2tM", "aXN0EAASEgoOVXJsSW5XaGl0ZUxpc3QQATKmDgoNTmV0UG9saWNlR1JQQxI1", 
          "CglHZXRTdGF0dXMSEC5uZXRwb2xpY2UuRW1wdHkaFi5uZXRwb2xpY2UuU3Rh", 
          "dHVzUmVwbHkSNwoJU2V0U3RhdHVzEhgubmV0cG9saWNlLlN0YXR1c1JlcXVl", 
          "c3QaEC5uZXRwb2xpY2UuRW1wdHkSOAoLR2V0UHJvZmlsZXMSEC5uZXRwb2xp", 
          "Y2UuRW1wdHkaFy5uZXRwb2xpY2UuTGlzdFByb2ZpbGVzEjcKC1NhdmVQcm9m", 
          "aWxlEhYubmV0cG9saWNlLlByb2ZpbGVEYXRhGhAubmV0cG9saWNlLkVtcHR5", 
          "Ej8KEENyZWF0ZU5ld1Byb2ZpbGUSGS5uZXRwb2xpY2UuUHJvZmlsZURlZmF1", 
          "bHQaEC5uZXRwb2xpY2UuRW1wdHkSOwoMUmVtb3ZlUG9saWN5EhkubmV0cG9s", 
          "aWNlLlByb2ZpbGVEZWZhdWx0GhAubmV0cG9saWNlLkVtcHR5EkAKEUdldFBy", 
          "b2ZpbGVEZWZhdWx0EhAubmV0cG9saWNlLkVtcHR5GhkubmV0cG9saWNlLlBy", 
          "b2ZpbGVEZWZhdWx0EkAKEVNldFByb2ZpbGVEZWZhdWx0EhkubmV0cG9saWNl", 
          "LlByb2ZpbGVEZWZhdWx0GhAubmV0cG9saWNlLkVtcHR5EjUKBUxvZ2luEhQu", 
          "bmV0cG9saWNlLkxvZ2luRGF0YRoWLm5ldHBvbGljZS5Mb2dpblJlc3VsdBI+", 
          "CghSZWdpc3RlchIXLm5ldHBvbGljZS5SZWdpc3RlckRhdGEaGS5uZXRwb2xp", 
          "Y2UuUmVnaXN0ZXJSZXN1bHQSOgoOR2V0TGljZW5zZUluZm8SEC5uZXRwb2xp", 
          "Y2UuRW1wdHkaFi5uZXRwb2xpY2UuTGljZW5zZUluZm8SPAoPR2V0TGlzdExp", 
          "Y2Vuc2VzEhAubmV0cG9saWNlLkVtcHR5GhcubmV0cG9saWNlLkxpc3RMaWNl", 
          "bnNlcxI0CgpTZXRMaWNlbnNlEhQubmV0cG9saWNlLkxpY2Vuc2VJRBoQLm5l", 
          "dHBvbGljZS5FbXB0eRJECgtHZXRMaXN0VVJMcxIZLm5ldHBvbGljZS5MaXN0", 
          "VXJsUHJvZmlsZRoaLm5ldHBvbGljZS5MaXN0VXJsUmVzcG9uc2USNwoMQWRk", 
          "VVJMVG9MaXN0EhUubmV0cG9saWNlLkxpc3RVcmxBZGQaEC5uZXRwb2xpY2Uu", 
          "RW1wdHkSPwoRUmVtb3ZlVVJMRnJvbUxpc3QSGC5uZXRwb2xpY2UuTGlzdFVy", 
          "bFJlbW92ZRoQLm5ldHBvbGljZS5FbXB0eRI3ChFTeW5jaHJvbml6ZVBvbGlj", 
          "eRIQLm5ldHBvbGljZS5FbXB0eRoQLm5ldHBvbGljZS5FbXB0eRJEChNHZXRW", 
          "ZXJzaW9uTmV0UG9saWNlEhAubmV0cG9saWNlLkVtcHR5GhsubmV0cG9saWNl", 
          "LlZlcnNpb25OZXRQb2xpY2USSwoXR2V0UGVuZGluZ1VuYmxvY2tEb21haW4S", 
          "EC5uZXRwb2xpY2UuRW1wdHkaHi5uZXRwb2xpY2UuUGVuZGluZ1VuYmxvY2tS", 
          "ZXBseRI9Cg1HZXRTYXZlZExvZ2luEhAubmV0cG9saWNlLkVtcHR5GhoubmV0", 
          "cG9saWNlLlNhdmVkTG9naW5SZXBseRJACgpHZXRKb3VybmFsEhkubmV0cG9s", 
          "aWNlLkpvdXJuYWxSZXF1ZXN0GhcubmV0cG9saWNlLkpvdXJuYWxSZXBseRIy", 
          "CgxDbGVhckpvdXJuYWwSEC5uZXRwb2xpY2UuRW1wdHkaEC5uZXRwb2xpY2Uu", 
          "RW1wdHkSSAoZR2V0RmlsZVR5cGVzQW5kRXh0ZW5zaW9ucxIQLm5ldHBvbGlj", 
          "ZS5FbXB0eRoZLm5ldHBvbGljZS5GaWxlVHlwZXNSZXBseRJaChpHZXRQb2xp", 
          "Y3lCbG9ja2VkRXh0ZW5zaW9ucxIZLm5ldHBvbGljZS5Qcm9maWxlRGVmYXVs", 
          "dBohLm5ldHBvbGljZS5CbG9ja2VkRXh0ZW5zaW9uc1JlcGx5ElgKG1NhdmVQ", 
          "b2xpY3lCbG9ja2VkRXh0ZW5zaW9ucxInLm5ldHBvbGljZS5TYXZlQmxvY2tl", 
          "ZEV4dGVuc2lvbnNSZXF1ZXN0GhAubmV0cG9saWNlLkVtcHR5EkEKD0dldFVw", 
          "ZGF0ZVN0YXR1cxIQLm5ldHBvbGljZS5FbXB0eRocLm5ldHBvbGljZS5VcGRh", 
          "dGVTdGF0dXNSZXBseRJBCg9DaGVja0ZvclVwZGF0ZXMSEC5uZXRwb2xpY2Uu", 
          "RW1wdHkaHC5uZXRwb2xpY2UuVXBkYXRlU3RhdHVzUmVwbHkSQgoNQ29uZmly", 
          "bVVwZGF0ZRIfLm5ldHBvbGljZS5VcGRhdGVDb25maXJtUmVxdWVzdBoQLm5l", 
          "dHBvbGljZS5FbXB0eUIRqgIOTmV0UG9saWNlV2ViVUliBnByb3RvMw=="));
      // The dependency array must list every descriptor this file refers to, so Timestamp fields
      // such as CreateDate, From, To and Time can be resolved while linking. Reading
      // TimestampReflection.Descriptor here also forces that type to initialize first.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::MelbeTix.EnumExpirationDateResult), typeof(global::MelbeTix.EnumURL), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.Empty), global::MelbeTix.Empty.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.StatusRequest), global::MelbeTix.StatusRequest.Parser, new[]{ "Status", "Period" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.StatusReply), global::MelbeTix.StatusReply.Parser, new[]{ "Status", "Period", "StealthMode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.Profile), global::MelbeTix.Profile.Parser, new[]{ "Name", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListProfiles), global::MelbeTix.ListProfiles.Parser, new[]{ "Profiles" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ProfileData), global::MelbeTix.ProfileData.Parser, new[]{ "IdProfile", "GuidProfile", "Name", "RosReestr", "Federal", "Illegal", "Social", "Uncategory", "Dynamic", "NonEducational", "Other", "IsStandart", "SafeSearch", "StealthMode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.IllegalData), global::MelbeTix.IllegalData.Parser, new[]{ "Categories" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.SocialData), global::MelbeTix.SocialData.Parser, new[]{ "Categories" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.NonEducationalData), global::MelbeTix.NonEducationalData.Parser, new[]{ "Categories" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.OtherData), global::MelbeTix.OtherData.Parser, new[]{ "Categories" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.CategoryData), global::MelbeTix.CategoryData.Parser, new[]{ "IdCategory", "Cuid", "Block", "Name" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ProfileDefault), global::MelbeTix.ProfileDefault.Parser, new[]{ "GuidProfile" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.LoginData), global::MelbeTix.LoginData.Parser, new[]{ "Login", "Password" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.LoginResult), global::MelbeTix.LoginResult.Parser, new[]{ "Code", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.RegisterData), global::MelbeTix.RegisterData.Parser, new[]{ "Nick", "Name", "LastName", "Email", "Password" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.RegisterResult), global::MelbeTix.RegisterResult.Parser, new[]{ "Code", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.LicenseInfo), global::MelbeTix.LicenseInfo.Parser, new[]{ "Result", "Number", "WorkDays", "IsTrial", "SlotsCount", "SlotsLeft", "CreateDate" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.LicenseID), global::MelbeTix.LicenseID.Parser, new[]{ "Number" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListLicenses), global::MelbeTix.ListLicenses.Parser, new[]{ "License" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListUrlProfile), global::MelbeTix.ListUrlProfile.Parser, new[]{ "GuidProfile" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListUrlResponse), global::MelbeTix.ListUrlResponse.Parser, new[]{ "ListUrls" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListURL), global::MelbeTix.ListURL.Parser, new[]{ "EnumURL", "Url", "StartTime", "StopTime" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListUrlAdd), global::MelbeTix.ListUrlAdd.Parser, new[]{ "Profile", "UrlData" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.ListUrlRemove), global::MelbeTix.ListUrlRemove.Parser, new[]{ "Profile", "Url" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.VersionDraroVia), global::MelbeTix.VersionDraroVia.Parser, new[]{ "Version" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.PendingUnblockReply), global::MelbeTix.PendingUnblockReply.Parser, new[]{ "HasPending", "Domain" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.SavedLoginReply), global::MelbeTix.SavedLoginReply.Parser, new[]{ "Login" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.JournalRequest), global::MelbeTix.JournalRequest.Parser, new[]{ "From", "To", "MaxCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.JournalRecord), global::MelbeTix.JournalRecord.Parser, new[]{ "User", "Host", "Page", "Time", "Allowed", "CategoryNames" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.JournalReply), global::MelbeTix.JournalReply.Parser, new[]{ "Records" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.FileExtension), global::MelbeTix.FileExtension.Parser, new[]{ "Id", "FileTypeId", "Name", "Description" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.FileType), global::MelbeTix.FileType.Parser, new[]{ "Id", "Name", "Extensions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.FileTypesReply), global::MelbeTix.FileTypesReply.Parser, new[]{ "FileTypes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.BlockedExtensionsReply), global::MelbeTix.BlockedExtensionsReply.Parser, new[]{ "ExtensionIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.SaveBlockedExtensionsRequest), global::MelbeTix.SaveBlockedExtensionsRequest.Parser, new[]{ "GuidProfile", "ExtensionIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.UpdateStatusReply), global::MelbeTix.UpdateStatusReply.Parser, new[]{ "Supported", "State", "Version", "IsCritical", "Found", "Progress" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::MelbeTix.UpdateConfirmRequest), global::MelbeTix.UpdateConfirmRequest.Parser, new[]{ "Accept" }, null, null, null, null)
          }));
    }
  }
}

#endregion Designer generated code
