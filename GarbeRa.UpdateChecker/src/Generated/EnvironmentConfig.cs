/*
 * Compile-time constants for one environment profile: Firebase and Firestore endpoints, API and
 * web page URLs, the installer storage bucket and manifest location, the local runtime root and a
 * loopback broker address. Being const, each value is copied into any code that references it when
 * that code is compiled, so changing a value here means rebuilding every consumer.
 */
namespace GarbeRa.Generated;

public static class EnvironmentConfig {
    /// <summary>
    /// ResolveAvailableUpdate compares manifest profiles against its own literal "test" and does
    /// not read this constant.
    /// </summary>
    public const string ActiveProfileId = "test";
    public const bool IsEmulator = false;
    public const bool DistributionEnabled = true;
    public const string FirebaseProjectId = "YOUR_FIREBASE_PROJECT_ID";
    public const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";
    public const string FirebaseAuthDomain = "auth.app.example";
    public const string FirestoreDatabaseId = "(default)";
    public const string FirestoreBaseUrl = "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents";
    public const string FirestoreDocumentsName = "projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents";
    public const string AuthEmulatorUrl = "null";
    public const string SecureTokenBaseUrl = "https://securetoken.googleapis.com/v1";
    public const string ApiBaseUrl = "https://api.app.example/api";
    /// <summary>
    /// UpdateCheckerService accepts installer URLs only when they start with this base followed by
    /// "/o/".
    /// </summary>
    public const string InstallerBucketBaseUrl = "https://firebasestorage.googleapis.com/v0/b/YOUR_INSTALLER_BUCKET";
    /// <summary>
    /// The object name is percent-encoded (%2F for "/") so the whole path is one Firebase Storage
    /// object, and alt=media returns the file content rather than its metadata.
    /// </summary>
    public const string UpdateManifestUrl = "https://firebasestorage.googleapis.com/v0/b/YOUR_INSTALLER_BUCKET/o/distribution%2Flatest-version.json?alt=media";
    public const string WebForgotPasswordUrl = "https://web.app.example/forgot-password";
    public const string DesktopSignupUrl = "https://web.app.example/signup";
    public const string DesktopForgotPasswordUrl = "https://web.app.example/forgot-password";
    public const string AuthActionUrl = "https://web.app.example/auth/action";
    public const string RuntimeRoot = "C:\\GarbeRa";
    public const string BrokerUrl = "https://127.0.0.1:51234";
}
