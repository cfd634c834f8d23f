// Stand-in for the EOS SDK's shared types (Result, handles, ids, strings): not the real SDK.
using System;

namespace Epic.OnlineServices
{
    public enum Result
    {
        Success, NoConnection, InvalidParameters, InvalidUser, InvalidAuth, AccessDenied, NoPermission,
        LimitExceeded, NotFound, TimedOut, AlreadyConfigured, DuplicateNotAllowed
    }

    public enum ComparisonOp { Equal, GreaterThanOrEqual }

    public enum ExternalCredentialType { DeviceidAccessToken }

    /// <summary>Base of every object the service hands out.</summary>
    public class Handle { }

    /// <summary>A product user: 32 lowercase hex digits.</summary>
    public sealed class ProductUserId : Handle
    {
        readonly string id;
        ProductUserId(string id) { this.id = id; }
        public static ProductUserId FromString(string id) => string.IsNullOrEmpty(id) ? null : new ProductUserId(id);
        public override string ToString() => id;
        internal static string NewId() => Guid.NewGuid().ToString("N");
        /// <summary>Ids the service itself issues; anything else names no user.</summary>
        internal static bool Valid(string id)
        {
            if (id?.Length != 32) return false;
            foreach (char c in id) if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            return true;
        }
    }

    public sealed class Utf8String
    {
        readonly string value;
        Utf8String(string value) { this.value = value; }
        public static implicit operator Utf8String(string value) => value == null ? null : new Utf8String(value);
        public override string ToString() => value;
    }
}

namespace Epic.OnlineServices.Version
{
    public static class VersionInterface
    {
        /// <summary>The SDK release whose surface this stand-in covers.</summary>
        public static Utf8String GetVersion() => "1.19.0-hopslash-standin";
    }
}

// Namespaces that src/ imports without using any of their members.
namespace Epic.OnlineServices.Auth { public sealed class AuthInterface { } }
namespace Epic.OnlineServices.Ecom { public sealed class EcomInterface { } }
namespace Epic.OnlineServices.KWS { public sealed class KWSInterface { } }
namespace Epic.OnlineServices.Logging { public enum LogLevel { } }
namespace Epic.OnlineServices.Metrics { public sealed class MetricsInterface { } }
namespace Epic.OnlineServices.Presence { public sealed class PresenceInterface { } }
namespace Epic.OnlineServices.RTC { public sealed class RTCInterface { } }
namespace Epic.OnlineServices.Sessions { public sealed class SessionsInterface { } }
