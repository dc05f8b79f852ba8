/*
 * Builds the platform connection settings from metadata compiled into the assembly. TryCreate
 * reads the API base URL and release mode through GetBuildMetadata and validates and trims the URL
 * with TryNormalizeApiBaseUri. Only then does it build the record with the default product code
 * and generation. Plain HTTP is accepted only for loopback hosts in a local_test build.
 */
using Microsoft.VisualBasic.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xaml;
using WinRT.Interop;

namespace GlassVideoPlayer.Platform
{
    internal sealed record AldavelPlatformOptions(Uri ApiBaseUri, string ProductCode, int ProductGeneration, bool AllowLocalTestArtifacts = false)
    {
        public const string ApiBaseUrlEnvironmentVariable = "OBDEBEX_API_BASE_URL";

        public const string DefaultProductCode = "obdebex";

        public const int DefaultProductGeneration = 1;

        public static bool TryCreate(out AldavelPlatformOptions options)
        {
            string configuredApiBaseUrl = GetConfiguredApiBaseUrl();
            // The match is ordinal, so a value such as "Local_Test" leaves this false, and HTTP
            // URLs are then rejected.
            var allowLocalTestArtifacts = string.Equals(GetBuildMetadata("AldavelReleaseMode"), "local_test", StringComparison.Ordinal);
            if (!TryNormalizeApiBaseUri(configuredApiBaseUrl, allowLocalTestArtifacts, out var uri))
            {
                // On failure options is null, so callers must check the return value first.
                options = default;
                return false;
            }

            // Test artifacts need both a local_test build and a loopback host, so a local_test
            // build aimed at a remote HTTPS host still disables them.
            options = new AldavelPlatformOptions(uri, DefaultProductCode, DefaultProductGeneration, allowLocalTestArtifacts && uri.IsLoopback);
            return true;
        }

        internal static bool TryNormalizeApiBaseUri(string value, out Uri uri)
        {
            return TryNormalizeApiBaseUri(value, allowLoopbackHttp: false, out uri);
        }

        internal static bool TryNormalizeApiBaseUri(string value, bool allowLoopbackHttp, out Uri uri)
        {
            uri = default;
            Uri parsed;
            // Values carrying user info, a query or a fragment are refused rather than silently
            // stripped.
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out parsed) || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp || (!string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))))
            {
                return false;
            }

            if (parsed.Scheme == Uri.UriSchemeHttp && (!allowLoopbackHttp || !parsed.IsLoopback))
            {
                return false;
            }

            uri = new Uri(parsed.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", UriKind.Absolute);
            return true;
        }

        private static string? GetConfiguredApiBaseUrl()
        {
            return GetBuildMetadata("AldavelApiBaseUrl");
        }

        private static string? GetBuildMetadata(string key)
        {
            // Returns null when no key matches exactly, which makes TryCreate fail.
            return typeof(AldavelPlatformOptions).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))?.Value;
        }
    }
}
