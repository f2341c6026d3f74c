/*
 * Handles the local control commands status, pause and resume. Pause and resume change only the
 * pause file and then reread it into the runtime state, so that state always reflects what is on
 * disk. Each accepted command answers with a fresh status snapshot; a null request or an unknown
 * command fails without one.
 */
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Agent.Switching;
using Vallaria.LlmProxy.Contracts.Local;

using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Local;

/// <summary>Bearbeitet Befehle des lokalen Steuerkanals. Bewusst ohne Pipe-Technik, damit testbar.</summary>
public sealed class LocalControlHandler(
   AgentPaths paths, AgentRuntimeState runtime, IModelReport report, TimeProvider time, ILogger<LocalControlHandler> logger)
{
   public const int MaxReasonLength = 200;

   /// <summary>Handhabt eine Anfrage; <paramref name="caller"/> wird in Pausedatei und Protokoll vermerkt.</summary>
   public LocalResponse Handle(LocalRequest request, string caller) => request?.Command switch
   {
      "status" => Done(),
      "pause" => Pause(request, caller),
      "resume" => Resume(caller),
      _ => new LocalResponse(false, "Unbekannter Befehl.", null),
   };

   private LocalResponse Pause(LocalRequest request, string caller)
   {
      // A deadline at or before the current time is rejected; a missing deadline means the pause
      // lasts until resume.
      if (request.Until is { } until && until <= time.GetUtcNow())
         return new LocalResponse(false, "Der Zeitpunkt liegt in der Vergangenheit.", null);
      PauseFile.Write(paths.PauseFile, CleanReason(request.Reason), request.Until, caller, time);
      logger.LogInformation("Lokale Pause über den Steuerkanal von {Caller} (bis {Until})", caller, request.Until?.ToString("O") ?? "zum Fortsetzen");
      // The pause file is reread instead of passing the values on directly, so the runtime gets
      // only what PauseFile.ReadActive accepts as active.
      Apply();
      return Done();
   }

   private LocalResponse Resume(string caller)
   {
      // The log entry appears only if a pause file existed. Apply still runs, so the runtime
      // clears the pause either way.
      if (PauseFile.Delete(paths.PauseFile))
         logger.LogInformation("Lokale Pause über den Steuerkanal von {Caller} aufgehoben", caller);
      Apply();
      return Done();
   }

   /// <summary>Liest die Pausedatei neu ein.</summary>
   private void Apply() => runtime.SetUserPause(PauseFile.ReadActive(paths.PauseFile, time.GetUtcNow()));

   private LocalResponse Done() => new(true, null, Status());

   internal LocalStatus Status()
   {
      var effective = runtime.Effective;
      var lists = report.Lists();
      // Busy counts include standby models (none if Standby is null), while slots count only
      // loaded models.
      return new LocalStatus(
         AgentVersion.Current,
         effective.Reported,
         effective.PauseReason,
         runtime.Connected,
         effective.AcceptsRequests,
         lists.Loaded.Sum(m => m.Busy) + (lists.Standby?.Sum(m => m.Busy) ?? 0),
         lists.Loaded.Sum(m => m.Slots),
         runtime.UserPause is { } pause ? new LocalPause(pause.Reason, pause.Since, pause.Until, pause.By) : null,
         runtime.FatalError,
         runtime.ActiveUntil);
   }

   /// <summary>Steuerzeichen fallen weg, der Rest wird gekürzt wie der Grund der Pausedatei selbst.</summary>
   internal static string? CleanReason(string? reason)
   {
      if (string.IsNullOrWhiteSpace(reason))
         return null;
      // Control characters are dropped before trimming, so "  Wartung\n " becomes "Wartung" and
      // then goes to Shorten.
      return PauseFile.Shorten(new string([.. reason.Where(c => !char.IsControl(c))]).Trim());
   }
}
