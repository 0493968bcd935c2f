// Settings part 011 reads but its Settings.Designer.cs does not declare (part 011).
using System.Configuration;

namespace welsaLix.Emulator.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>Decimal places of the operating point on axis X (r), Y (s), Z (t); -1 = the measurement's format.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int OperatingPoint_r
        {
            get => (int)this[nameof(OperatingPoint_r)];
            set => this[nameof(OperatingPoint_r)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int OperatingPoint_s
        {
            get => (int)this[nameof(OperatingPoint_s)];
            set => this[nameof(OperatingPoint_s)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int OperatingPoint_t
        {
            get => (int)this[nameof(OperatingPoint_t)];
            set => this[nameof(OperatingPoint_t)] = value;
        }

        /// <summary>3-D view: draw the surface as a parabolic height map.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool _3DParabolicHeightmap
        {
            get => (bool)this[nameof(_3DParabolicHeightmap)];
            set => this[nameof(_3DParabolicHeightmap)] = value;
        }
    }
}
