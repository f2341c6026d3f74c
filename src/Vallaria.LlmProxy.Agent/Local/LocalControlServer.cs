using System.IO.Pipes;
using Vallaria.LlmProxy.Contracts.Local;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Local;

/// <summary>
/// Nimmt Verbindungen des Tray-Programms an und beantwortet sie über
/// <see cref="LocalControlHandler"/>. Der Kanal bleibt offen, solange der Agent läuft: weder das Tray-Programm noch der Agent müssen
/// die Reihenfolge ihres Starts kennen.
/// </summary>
public sealed class LocalControlServer(LocalControlHandler handler, AgentRuntimeOptions options, ILogger<LocalControlServer> logger) : BackgroundService
{
   /// <summary>
   /// One deadline covers both the read and the write. A client that connects and stays silent
   /// holds an instance for at most 5 s.
   /// </summary>
   private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
   private static readonly TimeSpan NameTakenRetry = TimeSpan.FromSeconds(30);
   private static readonly TimeSpan InstancesBusyRetry = TimeSpan.FromMilliseconds(200);

   /// <summary>
   /// This counts every open instance, including the one listening. Once four are connected,
   /// CreateNextAsync keeps retrying until one of them finishes.
   /// </summary>
   internal const int MaxInstances = 4;

   protected override async Task ExecuteAsync(CancellationToken stoppingToken)
   {
      try
      {
         await ListenAsync(stoppingToken);
      }
      catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
      {
         // Ein ausgefallener Steuerkanal darf den Agenten nicht kippen.
         logger.LogError(ex, "Steuerkanal für das Tray-Programm ausgefallen; der Agent läuft ohne ihn weiter");
      }
   }

   private async Task ListenAsync(CancellationToken stoppingToken)
   {
      // Null only if shutdown came during the retries. The loop then never runs.
      var pipe = await CreateFirstAsync(stoppingToken);

      while (pipe is not null)
      {
         try
         {
            await pipe.WaitForConnectionAsync(stoppingToken);
         }
         catch (OperationCanceledException)
         {
            // Only the listening instance is disposed here. Instances that are being served
            // dispose themselves in ServeAsync.
            await pipe.DisposeAsync();
            return;
         }
         catch (IOException ex)
         {
            // Der kaputte Kanal wird durch einen neuen ersetzt.
            logger.LogDebug("Steuerkanal: Verbindungsaufbau gescheitert ({Error})", ex.Message);
            var broken = pipe;
            // The replacement is created while the broken instance is still open, so the name
            // never drops to zero instances in between.
            pipe = await CreateNextAsync(stoppingToken);
            await broken.DisposeAsync();
            continue;
         }

         // Der nächste Kanal wartet schon, während der verbundene bedient wird.
         var connected = pipe;
         pipe = await CreateNextAsync(stoppingToken);
         // Not awaited, so several clients are served at once. ServeAsync catches every exception,
         // so the discarded task never faults.
         _ = ServeAsync(connected, stoppingToken);
      }
   }

   /// <summary>Den Namen erhält nur der zuerst angelegte Kanal: <see cref="PipeOptions.FirstPipeInstance"/> verweigert sonst den Namen.</summary>
   private async Task<NamedPipeServerStream?> CreateFirstAsync(CancellationToken ct)
   {
      var warned = false;
      while (!ct.IsCancellationRequested)
      {
         try
         {
            return Create(first: true);
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            // Besetzt — ein zweiter Agent im selben Windows, oder ein fremdes Programm. Der Steuerkanal fehlt, der Agent ist nicht verloren.
            if (!warned)
               logger.LogError(
                  "Steuerkanal für das Tray-Programm nicht verfügbar: Pipe {Pipe} ist belegt (läuft der Agent doppelt oder ein fremdes Programm?). " +
                  "Neuer Versuch alle {Seconds} s. {Error}",
                  options.LocalControlPipeName,
                  NameTakenRetry.TotalSeconds,
                  ex.Message);
            warned = true;
            // Only the first failure is logged. After that it retries every 30 s until shutdown.
            if (!await DelayAsync(NameTakenRetry, ct))
               return null;
         }
      }
      return null;
   }

   private async Task<NamedPipeServerStream?> CreateNextAsync(CancellationToken ct)
   {
      while (!ct.IsCancellationRequested)
      {
         try
         {
            return Create(first: false);
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            // Alle Plätze sind gerade vergeben — kurz warten und erneut versuchen.
            if (!await DelayAsync(InstancesBusyRetry, ct))
               return null;
         }
      }
      return null;
   }

   private NamedPipeServerStream Create(bool first)
   {
      var name = options.LocalControlPipeName;
      if (!OperatingSystem.IsWindows())
         // Außerhalb von Windows ohne Zugriffsregeln; das Tray-Programm ist ein Windows-Programm.
         return new NamedPipeServerStream(name, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      // Only the first instance demands FirstPipeInstance. Later instances must be allowed to join
      // the name this process already holds.
      var pipeOptions = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0);
      return NamedPipeServerStreamAcl.Create(
         name,
         PipeDirection.InOut,
         MaxInstances,
         PipeTransmissionMode.Byte,
         pipeOptions,
         inBufferSize: 0,
         outBufferSize: 0,
         CreateSecurity(),
         HandleInheritability.None);
   }

   /// <summary>
   /// Zugriffsregeln der Pipe: Netzwerkzugriffe werden verweigert, angemeldete Benutzer und Administratoren dürfen lesen und schreiben,
   /// das ausführende Konto erhält vollen Zugriff und bleibt Eigentümer.
   /// </summary>
   [System.Runtime.Versioning.SupportedOSPlatform("windows")]
   internal static PipeSecurity CreateSecurity()
   {
      using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
      var security = new PipeSecurity();
      security.SetOwner(identity.User!);
      // Zuerst das Verweigern: Ein Aufruf über die Netzwerk-Sitzung — etwa aus einem Remote-Skript — gehört nicht zum angemeldeten Benutzer.
      security.AddAccessRule(new PipeAccessRule(
         new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, null),
         PipeAccessRights.FullControl,
         System.Security.AccessControl.AccessControlType.Deny));
      // Die Aufrufer sind Prozesse in der angemeldeten Sitzung.
      security.AddAccessRule(new PipeAccessRule(
         new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid, null),
         PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
         System.Security.AccessControl.AccessControlType.Allow));
      // erhöhte Gegenstücke: Unter UAC läuft der Benutzer mit zwei Zugriffstoken.
      security.AddAccessRule(new PipeAccessRule(
         new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
         PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
         System.Security.AccessControl.AccessControlType.Allow));
      // Full control also covers creating further instances of the pipe, which Create needs for
      // every new instance.
      security.AddAccessRule(new PipeAccessRule(
         identity.User!,
         PipeAccessRights.FullControl,
         System.Security.AccessControl.AccessControlType.Allow));
      return security;
   }

   private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
   {
      try
      {
         await using (pipe)
         {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            deadline.CancelAfter(RequestTimeout);
            var request = await LocalControlStream.ReadAsync<LocalRequest>(pipe, deadline.Token);
            await LocalControlStream.WriteAsync(pipe, Handle(request, CallerOf(pipe)), deadline.Token);
         }
      }
      catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
      {
         logger.LogDebug("Steuerkanal: Verbindung abgebrochen ({Error})", ex.Message);
      }
      catch (Exception ex)
      {
         logger.LogWarning(ex, "Steuerkanal: Anfrage fehlgeschlagen");
      }
   }

   private LocalResponse Handle(LocalRequest request, string caller)
   {
      try
      {
         return handler.Handle(request, caller);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
         logger.LogWarning("Steuerkanal: Pausedatei nicht schreibbar: {Error}", ex.Message);
         return new LocalResponse(false, "Pausedatei nicht schreibbar.", null);
      }
   }

   /// <summary>Der Name des verbundenen Benutzers — oder „unbekannt“, wenn er sich nicht aufklären lässt (Linux, getrennte Sitzung).</summary>
   private static string CallerOf(NamedPipeServerStream pipe)
   {
      try
      {
         return pipe.GetImpersonationUserName();
      }
      catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or PlatformNotSupportedException)
      {
         return "unbekannt";
      }
   }

   // false, wenn während des Wartens abgebrochen wurde.
   private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
   {
      try
      {
         await Task.Delay(delay, ct);
         return true;
      }
      catch (OperationCanceledException)
      {
         return false;
      }
   }
}
