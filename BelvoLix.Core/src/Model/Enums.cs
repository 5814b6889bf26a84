/*
 * The choices a setup project makes by name: which stub runtime, which install scope, how hard
 * the payload is compressed, when a desktop shortcut is made and when a program runs.
 */
namespace BelvoLix.Core.Model;

/// <summary>Which stub heads the setup.exe (StubLocator).</summary>
public enum RuntimeMode { FrameworkDependent, SelfContained }

/// <summary>No = per user; Yes = per machine (needs elevation).</summary>
public enum PrivilegesMode { No, Yes }

/// <summary>ZIP level of the payload; Normal maps to Optimal.</summary>
public enum PackCompression { Normal, Maximum, Fast, None }

/// <summary>IfSelected = an optional desktop shortcut the user may tick.</summary>
public enum DesktopMode { None, Always, IfSelected }

/// <summary>Install runs during the install; PostInstall is offered on the Finish page.</summary>
public enum RunWhen { Install, PostInstall }
