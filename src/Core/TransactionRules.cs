namespace BuildPieceSwap.Core
{
    /// <summary>The phase numbers that a piece's ZDO holds under the phase and result keys.</summary>
    public enum OperationPhase { None = 0, Prepared = 1, Committed = 2, Rejected = 3 }

    public static class TransactionRules
    {
        public static bool IsFinal(OperationPhase phase) => phase == OperationPhase.Committed || phase == OperationPhase.Rejected;

        /// <summary>A held record settles only on a final outcome of its own transaction.</summary>
        public static bool CanSettle(bool held, string heldId, string outcomeId, OperationPhase phase) =>
            held && !string.IsNullOrEmpty(heldId) && heldId == outcomeId && IsFinal(phase);

        /// <summary>Payment commits only a prepared transaction, for its own request and actor.</summary>
        public static bool CanPay(OperationPhase phase, string activeTx, string requestId, long actorId, long playerId) =>
            phase == OperationPhase.Prepared && !string.IsNullOrEmpty(activeTx) && activeTx == requestId && actorId != 0 && actorId == playerId;
    }
}
