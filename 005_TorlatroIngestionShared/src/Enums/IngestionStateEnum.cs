using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

/// <summary>
/// State of the ingestion.
/// </summary>
public sealed class IngestionStateEnum : SmartEnum<IngestionStateEnum>
{
   /// <summary>
   /// Values run 1 to 19 in phase order, with each phase grouped as running, canceled, failed,
   /// succeeded; the names are the lookup keys.
   /// </summary>
   public static readonly IngestionStateEnum New = new(1, "new");
   public static readonly IngestionStateEnum Scheduled = new(2, "scheduled");

   /// <summary>
   /// Not in the continue set, so a state of this kind blocks new ingestion.
   /// </summary>
   public static readonly IngestionStateEnum PreviousIngestionFailed = new(3, "previous_ingestion_failed");

   public static readonly IngestionStateEnum IngestionRunning = new(4, "ingestion_running");
   public static readonly IngestionStateEnum IngestionCanceled = new(5, "ingestion_canceled");
   public static readonly IngestionStateEnum IngestionFailed = new(6, "ingestion_failed");
   public static readonly IngestionStateEnum IngestionSucceeded = new(7, "ingestion_succeeded");

   /// <summary>
   /// Every processing and transferring state, whatever its outcome, blocks new ingestion because
   /// none of them is in the continue set.
   /// </summary>
   public static readonly IngestionStateEnum ProcessingRunning = new(8, "processing_running");
   public static readonly IngestionStateEnum ProcessingCanceled = new(9, "processing_canceled");
   public static readonly IngestionStateEnum ProcessingFailed = new(10, "processing_failed");
   public static readonly IngestionStateEnum ProcessingSucceeded = new(11, "processing_succeeded");

   public static readonly IngestionStateEnum TransferringRunning = new(12, "transferring_running");
   public static readonly IngestionStateEnum TransferringCanceled = new(13, "transferring_canceled");
   public static readonly IngestionStateEnum TransferringFailed = new(14, "transferring_failed");
   public static readonly IngestionStateEnum TransferringSucceeded = new(15, "transferring_succeeded");

   /// <summary>
   /// Of the load states only LoadToMrSucceeded lets new ingestion continue, and the running,
   /// canceled and failed ones block it.
   /// </summary>
   public static readonly IngestionStateEnum LoadToMrRunning = new(16, "load_to_mr_running");
   public static readonly IngestionStateEnum LoadToMrCanceled = new(17, "load_to_mr_canceled");
   public static readonly IngestionStateEnum LoadToMrFailed = new(18, "load_to_mr_failed");
   public static readonly IngestionStateEnum LoadToMrSucceeded = new(19, "load_to_mr_succeeded");

   /// <summary>
   /// State where new ingestion can continue.
   /// </summary>
   private static readonly HashSet<IngestionStateEnum> ContinueStates =
   [
      New,
      Scheduled,
      IngestionRunning,
      IngestionCanceled,
      IngestionFailed,
      IngestionSucceeded,
      LoadToMrSucceeded
   ];
   
   private IngestionStateEnum(int value, string name) : base(name, value)
   {
   }
   
   /// <summary>
   /// Check if the ingestion state allows new ingestion to continue.
   /// </summary>
   /// <param name="ingestionState">State of the ingestion.</param>
   /// <returns>True if the state allows new ingestion to start.</returns>
   public static bool IsContinueState(IngestionStateEnum ingestionState) => ContinueStates.Contains(ingestionState);

   /// <summary>
   /// Check if the ingestion is currently running.
   /// </summary>
   /// <param name="ingestionState">State of the ingestion.</param>
   /// <returns>True if the ingestion is currently running.</returns>
   public static bool IsBlockedState(IngestionStateEnum ingestionState) => !IsContinueState(ingestionState);
}
