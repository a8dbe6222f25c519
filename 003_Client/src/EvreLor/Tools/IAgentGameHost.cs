using System.Text.Json;
using Godot;
namespace EvreLor.Tools
{
	/// <summary>
	/// Private narrow surface used by GameplayRoot to expose the same visible,
	/// deterministic actions used by the human UI to the localhost harness.
	/// The interface is intentionally small so harness support does not depend on
	/// menu implementation details.
	/// </summary>
	public interface IAgentGameHost
	{
		bool AgentConnected { get; }
		Vector2 AgentPlayerPosition { get; }
		void AgentQuickPlay();
		/// <summary>
		/// Only roomCode is nullable; address and display name are not.
		/// </summary>
		void AgentConnect(string address, int port, string displayName, string? roomCode);
		void AgentDisconnect();
		void AgentQuit();
		void AgentTravel(string destination);
		void AgentSetReady(bool ready);
		bool AgentClick(string buttonName);
		void AgentAction(string action);
		/// <summary>
		/// Nullable, so null stays distinct from a zero vector; implementations must handle both.
		/// </summary>
		void AgentSetMove(Vector2? move);
		void AgentSetAim(Vector2? worldTarget);
		bool AgentAbility(string ability, string phase);
		void AgentToggleInventory();
		void AgentShowMenuPage(string page);
		/// <summary>
		/// Writes onto the caller's writer rather than returning a document.
		/// </summary>
		void WriteAgentState(Utf8JsonWriter writer);
	}
}
