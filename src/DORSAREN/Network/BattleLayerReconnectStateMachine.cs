/*
 * Tracks the client's battle-display flags through entering, revealing, exiting, reconnecting and
 * logout, using LifecycleGen as a token so that a completion from an outdated transition is
 * refused. TryBeginEnterBattle and TryBeginExitBattle each increment LifecycleGen and return the
 * new value. The caller must pass that value back to CompleteEnterBattleReveal or
 * CompleteExitBattle. Any later increment, whether from another begin, a reconnect reconcile or a
 * logout cleanup, makes that completion return false and leaves the flags unchanged.
 */
namespace DORSAREN.Network;

public sealed class BattleLayerReconnectStateMachine
{
	public bool HasBattleLayer { get; private set; }
	public bool IsTransitioning { get; private set; }
	public bool IsExitingBattle { get; private set; }
	public bool IsOverworldFrozen { get; private set; }
	public bool HasBattleBubbles { get; private set; }
	public bool HasLocalBattleSession { get; private set; }
	public bool IsHudInBattleMode { get; private set; }
	public int LifecycleGen { get; private set; }

	/// <summary>
	/// Checks only the seven flags; LifecycleGen has no effect on the result.
	/// </summary>
	public bool HasAnyResidualBattleState =>
		HasBattleLayer || IsTransitioning || IsExitingBattle ||
		IsOverworldFrozen || HasBattleBubbles || HasLocalBattleSession || IsHudInBattleMode;

	public bool TryBeginEnterBattle(out int enterGen)
	{
		// On refusal enterGen is the current, unincremented generation, so it is not a fresh token
		// for this caller.
		if (HasBattleLayer || IsTransitioning)
		{
			enterGen = LifecycleGen;
			return false;
		}

		LifecycleGen++;
		enterGen = LifecycleGen;
		HasBattleLayer = true;
		IsTransitioning = true;
		IsExitingBattle = false;
		IsOverworldFrozen = true;
		HasLocalBattleSession = true;
		IsHudInBattleMode = true;
		return true;
	}

	public void MarkBattleBubbleShown()
	{
		HasBattleBubbles = true;
	}

	public bool CompleteEnterBattleReveal(int enterGen)
	{
		if (enterGen != LifecycleGen)
		{
			return false;
		}

		IsTransitioning = false;
		return true;
	}

	public bool TryBeginExitBattle(out int exitGen)
	{
		// An exit needs a battle layer and no running transition, so it cannot start until the
		// enter reveal has completed.
		if (!HasBattleLayer || IsTransitioning)
		{
			exitGen = LifecycleGen;
			return false;
		}

		LifecycleGen++;
		exitGen = LifecycleGen;
		IsTransitioning = true;
		IsExitingBattle = true;
		return true;
	}

	public bool CompleteExitBattle(int exitGen)
	{
		if (exitGen != LifecycleGen)
		{
			return false;
		}

		ClearAllFlags();
		return true;
	}

	public BattleReconnectReconcileAction ReconcileAfterReconnect(bool serverInBattle, bool hasValidBattleSnapshot)
	{
		if (!serverInBattle)
		{
			if (!HasAnyResidualBattleState)
			{
				return BattleReconnectReconcileAction.None;
			}

			// When the server is not in battle and nothing is left locally, the generation is
			// kept; otherwise it is incremented so that any pending completion fails.
			LifecycleGen++;
			ClearAllFlags();
			return BattleReconnectReconcileAction.CleanupResidualBattleAndReturnOverworld;
		}

		// When the server reports a battle, local state is always discarded and the generation
		// incremented, even if the snapshot is invalid; the caller then rebuilds the display from
		// the snapshot.
		LifecycleGen++;
		ClearAllFlags();

		if (!hasValidBattleSnapshot)
		{
			return BattleReconnectReconcileAction.CleanupAndFailReconnect;
		}

		return BattleReconnectReconcileAction.RestoreActiveBattleDisplay;
	}

	public bool CleanupOnLogoutOrKicked()
	{
		// Read before clearing, so the return value tells whether there was anything to clean up.
		bool hadResidualState = HasAnyResidualBattleState;
		LifecycleGen++;
		ClearAllFlags();
		return hadResidualState;
	}

	private void ClearAllFlags()
	{
		HasBattleLayer = false;
		IsTransitioning = false;
		IsExitingBattle = false;
		IsOverworldFrozen = false;
		HasBattleBubbles = false;
		HasLocalBattleSession = false;
		IsHudInBattleMode = false;
	}
}
