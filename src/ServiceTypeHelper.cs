/*
 * Maps free-form mission type strings onto five canonical Russian names. It then answers which
 * type applies to a raw value, to the saved settings or to the active mission.
 * NormalizeMissionType is the single funnel: every Is* predicate normalizes first and then
 * compares with a display-name constant, ignoring case. Separately, the class holds a process-wide
 * lock flag for the mission type and raises MissionTypeLockChanged when the flag changes or when a
 * redraw is requested.
 */
using System;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Единственная точка правды для кодовых значений MissionType и сравнений с ними.
    /// В файлах настроек хранится канонический русский токен ("Перевозка пассажиров"),
    /// но нормализатор принимает и старые английские ключи ("Regular", "VIP", и т.д.).
    /// </summary>
    public static class ServiceTypeHelper
    {
        /// <summary>
        /// These constants are the values NormalizeMissionType returns, and the Is* predicates
        /// compare against them.
        /// </summary>
        public const string PassengerDisplayName = "Перевозка пассажиров";
        public const string CargoDisplayName = "Перевозка грузов";
        public const string MedicalDisplayName = "Медицинский рейс";
        public const string VipDisplayName = "VIP перевозка";
        public const string FreeFlightDisplayName = "Свободный полёт";

        /// <summary>
        /// Признак того, что тип рейса зафиксирован.
        /// </summary>
        private static bool _missionTypeLocked;

        /// <summary>
        /// Событие, по которому подписчики перерисовывают состояние типа рейса.
        /// </summary>
        public static event Action MissionTypeLockChanged;

        public static bool IsMissionTypeLocked => _missionTypeLocked;

        /// <summary>
        /// Raises the event only on a real change, so setting the same value twice notifies once.
        /// </summary>
        public static void SetMissionTypeLocked(bool locked)
        {
            if (_missionTypeLocked == locked)
                return;

            _missionTypeLocked = locked;
            MissionTypeLockChanged?.Invoke();
        }

        /// <summary>
        /// Публичный триггер перерисовки после изменения
        /// <see cref="SettingsManager.Settings"/>.MissionType вне этого класса.
        /// </summary>
        public static void NotifyMissionTypeStateChanged() => MissionTypeLockChanged?.Invoke();

        /// <summary>
        /// Приводит raw к каноническому токену MissionType.
        /// Пустое значение считается VIP перевозкой. Английские ключи (Regular/VIP/FreeFlight)
        /// принимаются наравне с русскими названиями.
        /// </summary>
        public static string NormalizeMissionType(string raw)
        {
            // Null or blank counts as VIP, so IsVipCurrent is true when Settings or its
            // MissionType is null.
            if (string.IsNullOrWhiteSpace(raw))
                return VipDisplayName;

            var v = raw.Trim();

            // Checks run in a fixed order and the first match wins: VIP, free flight, passenger,
            // cargo, medical. Only the whole-string "VIP" test ignores case; the Contains test is
            // case-sensitive. So "VIP cargo" becomes VIP, while "vip cargo" matches nothing and is
            // returned unchanged.
            if (v.Equals("VIP", StringComparison.OrdinalIgnoreCase)
                || v.Equals(VipDisplayName, StringComparison.OrdinalIgnoreCase)
                || v.Contains("VIP", StringComparison.Ordinal))
                return VipDisplayName;

            // "Free" and "Свобод" match anywhere, ignoring case. Any value containing one of them
            // ends here, even if it also names cargo or medical.
            if (v.Equals("FreeFlight", StringComparison.OrdinalIgnoreCase)
                || v.Equals(FreeFlightDisplayName, StringComparison.OrdinalIgnoreCase)
                || v.Contains("Свобод", StringComparison.OrdinalIgnoreCase)
                || v.Contains("Free", StringComparison.OrdinalIgnoreCase))
                return FreeFlightDisplayName;

            // Besides the English key and the Russian name, the remaining literal fragments here
            // and in the next two blocks are matched ordinally and case-sensitively, exactly as
            // given.
            if (v.Equals("Regular", StringComparison.OrdinalIgnoreCase)
                || v.Equals(PassengerDisplayName, StringComparison.OrdinalIgnoreCase)
                || v.Contains("пассажир", StringComparison.OrdinalIgnoreCase)
                || v.Contains("РїР°СЃСЃР°Р¶РёСЂ", StringComparison.Ordinal)
                || v.Contains("РЎРѓРЎРѓР\u00A0В°Р\u00A0В¶", StringComparison.Ordinal))
                return PassengerDisplayName;

            if (v.Equals(CargoDisplayName, StringComparison.OrdinalIgnoreCase)
                || v.Contains("груз", StringComparison.OrdinalIgnoreCase)
                || v.Contains("РіСЂСѓР·", StringComparison.Ordinal)
                || v.Contains("Р\u00A0С–РЎР‚РЎС“Р\u00A0В·", StringComparison.Ordinal))
                return CargoDisplayName;

            if (v.Equals(MedicalDisplayName, StringComparison.OrdinalIgnoreCase)
                || v.Contains("Медицин", StringComparison.OrdinalIgnoreCase)
                || v.Contains("РњРµРґРёС†РёРЅ", StringComparison.Ordinal)
                || v.Contains("Р\u00A0СљР\u00A0ВµР\u00A0Т‘", StringComparison.Ordinal))
                return MedicalDisplayName;

            // Unrecognized input is returned trimmed but otherwise unchanged, so every Is*
            // predicate is false for a value like "Training".
            return v;
        }

        /// <summary>
        /// For example, IsVip(" vip ") trims to "vip", which equals "VIP" ignoring case, so it is
        /// true; IsVip("") is also true.
        /// </summary>
        public static bool IsVip(string raw) => NormalizeMissionType(raw).Equals(VipDisplayName, StringComparison.OrdinalIgnoreCase);
        public static bool IsVipCurrent() => IsVip(SettingsManager.Settings?.MissionType);
        /// <summary>
        /// Проверяет тип рейса по <see cref="Program.ActiveMissionType"/>, а если он пуст -
        /// по текущим настройкам.
        /// </summary>
        public static bool IsVipActive() => IsVip(string.IsNullOrWhiteSpace(Program.ActiveMissionType) ? SettingsManager.Settings?.MissionType : Program.ActiveMissionType);

        public static bool IsFreeFlight(string raw) => NormalizeMissionType(raw).Equals(FreeFlightDisplayName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The "Current" variants read only the saved settings, while the "Active" variants prefer
        /// Program.ActiveMissionType.
        /// </summary>
        public static bool IsFreeFlightCurrent() => IsFreeFlight(SettingsManager.Settings?.MissionType);
        public static bool IsMedical(string raw) => NormalizeMissionType(raw).Equals(MedicalDisplayName, StringComparison.OrdinalIgnoreCase);
        public static bool IsMedicalCurrent() => IsMedical(SettingsManager.Settings?.MissionType);
        public static bool IsMedicalActive() => IsMedical(string.IsNullOrWhiteSpace(Program.ActiveMissionType) ? SettingsManager.Settings?.MissionType : Program.ActiveMissionType);
        public static bool IsCargo(string raw) => NormalizeMissionType(raw).Equals(CargoDisplayName, StringComparison.OrdinalIgnoreCase);
        public static bool IsCargoCurrent() => IsCargo(SettingsManager.Settings?.MissionType);
        public static bool IsCargoActive() => IsCargo(string.IsNullOrWhiteSpace(Program.ActiveMissionType) ? SettingsManager.Settings?.MissionType : Program.ActiveMissionType);
        /// <summary>
        /// " regular " trims to "regular", which equals "Regular" ignoring case, so it passes just
        /// as "Перевозка пассажиров" does.
        /// </summary>
        public static bool IsRegular(string raw) => NormalizeMissionType(raw).Equals(PassengerDisplayName, StringComparison.OrdinalIgnoreCase);
        public static bool IsRegularCurrent() => IsRegular(SettingsManager.Settings?.MissionType);
        public static bool IsRegularActive() => IsRegular(string.IsNullOrWhiteSpace(Program.ActiveMissionType) ? SettingsManager.Settings?.MissionType : Program.ActiveMissionType);
    }
}
