/*
 * Stand-in for a player's health: health up to the private maxHealth, healing, hurting (none while
 * invincible; at 0 health its avatar dies), and a timer of invincibility that counts down.
 */
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    int maxHealth = 100;
    public float invincibleTimer;

    public void HealOther(int healAmount, bool effect) => health = Mathf.Min(health + healAmount, maxHealth);

    public void InvincibleSet(float _time) => invincibleTimer = _time;

    public void Hurt(int _damage, bool _savingGrace)
    {
        if (invincibleTimer > 0f) return;
        health = Mathf.Max(0, health - _damage);
        var avatar = GetComponent<PlayerAvatar>();
        if (health == 0 && avatar != null) avatar.PlayerDeath(-1);
    }

    void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
    }
}
