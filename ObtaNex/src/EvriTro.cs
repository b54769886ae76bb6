/*
 * Checks for and installs Store updates for the running package through a StoreContext tied to an
 * owner window. ForWindow creates the helper only when the process has package identity. Check
 * stores the pending updates in a shared list, and Install passes that list to the Store, so
 * Install needs a prior successful Check. Both turn WinRT operations into awaitable tasks and set
 * Busy until they finish, even on failure.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Services.Store;

namespace ObtaNex {
public sealed class DesktopFigure {
  public string Key { get; set; }
  public string Label { get; set; }
  public bool IsSolid { get; set; }
  public string Solid { get; set; }
  public string Hidden { get; set; }
}

// Lit et installe les mises à jour Store ; fonctionne seulement empaqueté (MSIX).
internal sealed class StoreUpdates {
  readonly StoreContext context;
  /// <summary>
  /// Starts empty, so Install returns Canceled until Check finds updates.
  /// </summary>
  IReadOnlyList<StorePackageUpdate> updates = new StorePackageUpdate[0];
  public bool Busy { get; private set; }
  /// <summary>
  /// Desktop apps must bind StoreContext to a window handle so that Store dialogs have a parent.
  /// </summary>
  StoreUpdates(IntPtr owner) { context = StoreContext.GetDefault(); ((IInitializeWithWindow)(object)context).Initialize(owner); }
  /// <summary>
  /// With a zero length and a null buffer, a packaged process gets 122 (insufficient buffer); any
  /// other result means no package, and null is returned.
  /// </summary>
  public static StoreUpdates ForWindow(IntPtr owner) { uint n = 0; return GetCurrentPackageFullName(ref n, null) == 122 ? new StoreUpdates(owner) : null; }
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern int GetCurrentPackageFullName(ref uint length, StringBuilder name);
  [ComImport, Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IInitializeWithWindow { void Initialize(IntPtr owner); }
  /// <summary>
  /// Calling results rethrows an operation's error, which then faults the task instead of escaping
  /// the callback.
  /// </summary>
  static void Complete<T>(TaskCompletionSource<T> completion, Windows.Foundation.AsyncStatus state, Func<T> results) {
    if (state == Windows.Foundation.AsyncStatus.Canceled) completion.TrySetCanceled(); else {
      try { completion.TrySetResult(results()); } catch (Exception ex) { completion.TrySetException(ex); }
    }
  }
  public async Task<bool> Check() {
    Busy = true;
    try {
      var operation = context.GetAppAndOptionalStorePackageUpdatesAsync();
      // Runs the awaiting code off the WinRT completion thread.
      var completion = new TaskCompletionSource<IReadOnlyList<StorePackageUpdate>>(TaskCreationOptions.RunContinuationsAsynchronously);
      operation.Completed = (finished, state) => Complete(completion, state, finished.GetResults);
      updates = await completion.Task;
      return updates.Count > 0;
    } finally {
      Busy = false;
    }
  }
  public async Task<StorePackageUpdateState> Install() {
    Busy = true;
    try {
      if (updates.Count == 0) return StorePackageUpdateState.Canceled;
      var operation = context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
      var completion = new TaskCompletionSource<StorePackageUpdateResult>(TaskCreationOptions.RunContinuationsAsynchronously);
      operation.Completed = (finished, state) => Complete(completion, state, finished.GetResults);
      var result = await completion.Task;
      // Clears the list only on full success, so a failed or partial install can be retried with
      // the same updates.
      if (result.OverallState == StorePackageUpdateState.Completed) updates = new StorePackageUpdate[0];
      return result.OverallState;
    } finally {
      Busy = false;
    }
  }
}
}
