/*
 * A read-only device record with identity, owner, licence and timestamp fields, where first
 * contact and expiry may be absent.
 */
using System;

namespace braviLin.Client.Sdk
{
    public interface IDevice
    {
        /// <summary>
        /// The @ prefix lets the C# keyword virtual serve as the property name.
        /// </summary>
        bool @virtual { get; }

        string welsalix_type { get; }

        string serial_number { get; }

        string device_hash { get; }

        string name { get; }

        string email { get; }

        string license_period { get; }

        DateTime? first_contact_at { get; }

        DateTime? expires_at { get; }

        DateTime created_at { get; }
    }
}
