/*
 * A synced health component that tracks max health plus three injury totals, one each for normal,
 * burn and freeze damage. Remaining health is max minus their sum, floored at zero. Only the
 * server applies damage. It clamps each hit to the remaining health, raises OnInjured, and raises
 * OnDied once, when health first reaches zero. Change callbacks bound in RegisterRPC turn synced
 * value changes into OnMaxHealthChanged and OnInjuryChanged with the new value.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public class Health : SyncableField
    {
        public event System.Action<ushort> OnMaxHealthChanged;
        public event System.Action<DamageType, ushort> OnInjuryChanged;
        public event System.Action OnInjured;
        public event System.Action OnDied;

        private SyncVar<ushort> _maxHealth;
        private SyncVar<ushort> _normalInjury;
        private SyncVar<ushort> _burnInjury;
        private SyncVar<ushort> _freezeInjury;
        private SyncVar<bool> _isDead;

        public ushort MaxHealth => _maxHealth.Value;
        public ushort NormalInjury => _normalInjury.Value;
        public ushort BurnInjury => _burnInjury.Value;
        public ushort FreezeInjury => _freezeInjury.Value;

        public ushort TotalInjury => (ushort)(NormalInjury + BurnInjury + FreezeInjury);
        /// <summary>
        /// Max is taken in int before the cast, so lowering MaxHealth below the injuries reads 0,
        /// not a wrapped value. Max 50 with injury 80 gives 0.
        /// </summary>
        public ushort RemainingHealth => (ushort)Mathf.Max(0, MaxHealth - TotalInjury);
        public bool IsDead => _isDead.Value;

        protected override void RegisterRPC(ref SyncableRPCRegistrator r)
        {
            // Each handler ignores the previous value and reports the current one.
            r.BindOnChange(this, ref _maxHealth, OnMaxHealthSynced);
            r.BindOnChange(this, ref _normalInjury, OnNormalInjurySynced);
            r.BindOnChange(this, ref _burnInjury, OnBurnInjurySynced);
            r.BindOnChange(this, ref _freezeInjury, OnFreezeInjurySynced);
        }

        /// <summary>
        /// Has no server check. It does not change injuries or IsDead, so lowering it below
        /// TotalInjury reads 0 remaining until ApplyDamage next runs.
        /// </summary>
        public void SetMaxHealth(ushort value)
        {
            _maxHealth.Value = value;
        }

        public void ApplyDamage(ushort damage, DamageType damageType)
        {
            if (!IsServer) return;
            // Clamps to remaining health, so 50 damage with 30 left adds 30, keeping TotalInjury
            // at or below MaxHealth.
            var clamped = (ushort)Mathf.Clamp(damage, 0, RemainingHealth);
            switch (damageType)
            {
                case DamageType.Normal: _normalInjury.Value += clamped; break;
                case DamageType.Burn: _burnInjury.Value += clamped; break;
                case DamageType.Freeze: _freezeInjury.Value += clamped; break;
            }

            if (clamped > 0) OnInjured?.Invoke();
            // The _isDead check makes OnDied fire only once, even if later hits arrive at zero
            // health.
            if (RemainingHealth <= 0 && !_isDead.Value)
            {
                _isDead.Value = true;
                OnDied?.Invoke();
            }
        }

        private void OnMaxHealthSynced(ushort prev)
        {
            OnMaxHealthChanged?.Invoke(_maxHealth.Value);
        }

        private void OnNormalInjurySynced(ushort prev)
        {
            OnInjuryChanged?.Invoke(DamageType.Normal, _normalInjury.Value);
        }

        private void OnBurnInjurySynced(ushort prev)
        {
            OnInjuryChanged?.Invoke(DamageType.Burn, _burnInjury.Value);
        }

        private void OnFreezeInjurySynced(ushort prev)
        {
            OnInjuryChanged?.Invoke(DamageType.Freeze, _freezeInjury.Value);
        }
    }
}
