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
    internal sealed record AldavelPlatformOptions
    {
        private readonly Uri apiBaseUri;

        private readonly string productCode;

        private readonly int productGeneration;

        private readonly bool allowLocalTestArtifacts;

        public const string ApiBaseUrlEnvironmentVariable = "OBDEBEX_API_BASE_URL";

        public const string DefaultProductCode = "obdebex";

        public const int DefaultProductGeneration = 1;

        public Uri ApiBaseUri
        {
            get
            {
                return this.apiBaseUri;
            }

            init
            {
                this.apiBaseUri = value;
            }
        }

        public string ProductCode
        {
            get
            {
                return this.productCode;
            }

            init
            {
                this.productCode = value;
            }
        }

        public int ProductGeneration
        {
            get
            {
                return this.productGeneration;
            }

            init
            {
                this.productGeneration = value;
            }
        }

        public bool AllowLocalTestArtifacts
        {
            get
            {
                return this.allowLocalTestArtifacts;
            }

            init
            {
                this.allowLocalTestArtifacts = value;
            }
        }

        private Type EqualityContract
        {
            get
            {
                return typeof(AldavelPlatformOptions);
            }
        }
        public AldavelPlatformOptions(Uri ApiBaseUri, string ProductCode, int ProductGeneration, bool AllowLocalTestArtifacts = false)
        {
            this.apiBaseUri = ApiBaseUri;
            this.productCode = ProductCode;
            this.productGeneration = ProductGeneration;
            this.allowLocalTestArtifacts = AllowLocalTestArtifacts;
        }

        public static bool TryCreate(out AldavelPlatformOptions options)
        {
            string configuredApiBaseUrl = AldavelPlatformOptions.GetConfiguredApiBaseUrl();
            var allowLocalTestArtifacts = string.Equals(AldavelPlatformOptions.GetBuildMetadata("AldavelReleaseMode"), "local_test", StringComparison.Ordinal);
            Uri uri;
            if (!AldavelPlatformOptions.TryNormalizeApiBaseUri(configuredApiBaseUrl, allowLocalTestArtifacts, out uri))
            {
                options = default;
                return false;
            }

            options = new AldavelPlatformOptions(uri, ProductCode: "obdebex", ProductGeneration: 1, allowLocalTestArtifacts && uri.IsLoopback);
            return true;
        }

        internal static bool TryNormalizeApiBaseUri(string value, out Uri uri)
        {
            return AldavelPlatformOptions.TryNormalizeApiBaseUri(value, allowLoopbackHttp: false, out uri);
        }

        internal static bool TryNormalizeApiBaseUri(string value, bool allowLoopbackHttp, out Uri uri)
        {
            uri = default;
            Uri uri2;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri2) || (uri2.Scheme != Uri.UriSchemeHttps && uri2.Scheme != Uri.UriSchemeHttp || (!string.IsNullOrEmpty(uri2.UserInfo) || !string.IsNullOrEmpty(uri2.Query) || !string.IsNullOrEmpty(uri2.Fragment))))
            {
                return false;
            }

            if (uri2.Scheme == Uri.UriSchemeHttp && (!allowLoopbackHttp || !uri2.IsLoopback))
            {
                return false;
            }

            uri = new Uri(uri2.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", UriKind.Absolute);
            return true;
        }

        private static string? GetConfiguredApiBaseUrl()
        {
            return AldavelPlatformOptions.GetBuildMetadata("AldavelApiBaseUrl");
        }

        private static string? GetBuildMetadata(string key)
        {
            return typeof(AldavelPlatformOptions).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault((AssemblyMetadataAttribute attribute) => string.Equals(attribute.Key, key, StringComparison.Ordinal))?.Value;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("AldavelPlatformOptions");
            stringBuilder.Append(" { ");
            if (this.PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("ApiBaseUri = ");
            builder.Append((object?)this.ApiBaseUri);
            builder.Append(", ProductCode = ");
            builder.Append((object?)this.ProductCode);
            builder.Append(", ProductGeneration = ");
            builder.Append(this.ProductGeneration.ToString());
            builder.Append(", AllowLocalTestArtifacts = ");
            builder.Append(this.AllowLocalTestArtifacts.ToString());
            return true;
        }

        public override int GetHashCode()
        {
            return (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<Uri>.Default.GetHashCode(this.apiBaseUri)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.productCode)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.productGeneration)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.allowLocalTestArtifacts);
        }

        public bool Equals(AldavelPlatformOptions? other)
        {
            return (object)this == (object?)other || (object?)other != null && this.EqualityContract == other.EqualityContract && EqualityComparer<Uri>.Default.Equals(this.apiBaseUri, other.apiBaseUri) && EqualityComparer<string>.Default.Equals(this.productCode, other.productCode) && EqualityComparer<int>.Default.Equals(this.productGeneration, other.productGeneration) && EqualityComparer<bool>.Default.Equals(this.allowLocalTestArtifacts, other.allowLocalTestArtifacts);
        }

        private AldavelPlatformOptions(AldavelPlatformOptions original)
        {
            this.apiBaseUri = original.apiBaseUri;
            this.productCode = original.productCode;
            this.productGeneration = original.productGeneration;
            this.allowLocalTestArtifacts = original.allowLocalTestArtifacts;
        }

        public void Deconstruct(out Uri ApiBaseUri, out string ProductCode, out int ProductGeneration, out bool AllowLocalTestArtifacts)
        {
            ApiBaseUri = this.ApiBaseUri;
            ProductCode = this.ProductCode;
            ProductGeneration = this.ProductGeneration;
            AllowLocalTestArtifacts = this.AllowLocalTestArtifacts;
        }
    }
}
