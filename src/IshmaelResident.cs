/*
 * Presents Ishmael as an interactable character. Hovering shows a talk prompt, using him within 5
 * m runs IshmaelQuest.Talk, hits only produce a throttled reply, and each frame he turns to face a
 * nearby local player.
 */
using UnityEngine;
namespace BetterAngling;

public sealed class IshmaelResident : MonoBehaviour, Hoverable, Interactable, IDestructible
{
    internal IshmaelShack? Home;
    float speakAt;
    public float GetHoverOffset() => 1.8f;
    public string GetHoverName() => "Ishmael";
    public string GetHoverText() => Localization.instance.Localize("Ishmael — the last sailor\n[<color=yellow><b>$KEY_Use</b></color>] Talk");
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the use key or standing more than 5 m away does nothing.
        if (hold || Vector3.Distance(user.transform.position, transform.position) > 5f) return false;
        return IshmaelQuest.Talk(user as Player, true);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void Damage(HitData hit)
    {
        // Replies at most once every eight seconds; the hit itself changes nothing.
        if (Time.time <= speakAt) return;
        speakAt = Time.time + 8f;
        (hit.GetAttacker() as Player)?.Message(MessageHud.MessageType.Center, "Ishmael: The sea tried harder than that. Listen, will you?");
    }
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    void Update()
    {
        Player? player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 toward = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
        // Turns only while the player is between about 0.3 and 7 m away horizontally; the 1 -
        // exp(-1.4 dt) blend keeps the turn speed the same at any frame rate.
        if (toward.sqrMagnitude is > 0.1f and < 7f * 7f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward), 1f - Mathf.Exp(-Time.deltaTime * 1.4f));
    }
}
