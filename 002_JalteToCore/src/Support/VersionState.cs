/*
 * Declares four version states; Unknown is zero, so it is the default.
 */
namespace JalteTo.Core.Support;

public enum VersionState { Unknown, UpToDate, UpdateAvailable, UpdateRequired }
