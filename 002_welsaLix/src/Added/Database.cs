using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace welsaLix.Database
{
    /// <summary>
    /// The protocol database: the control units (methods) of each brand and their protocols, read once from
    /// the file that ships with the program (Database/Protocols.json, a plain JSON list of methods).
    /// </summary>
    public class DatabaseModel
    {
        /// <summary>Beta levels (Method/Protocol): 1 NEW, 2 BETA (private beta), 3 BETA+ (public beta), 4 DEV.</summary>
        private const int PrivateBetaLevel = 2;
        private const int PublicBetaLevel = 3;
        private const int DevLevel = 4;

        private int imported;

        /// <summary>Raised once, when the database has been read.</summary>
        public event EventHandler Ready = delegate { };

        public bool FilterOutPublicBeta { get; set; }

        public bool FilterOutPrivateBeta { get; set; }

        public bool FilterOutDev { get; set; }

        /// <summary>The database file; by default the one next to the program.</summary>
        public string DatabasePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Database", "Protocols.json");

        /// <summary>The methods the filters leave, once the database is read.</summary>
        public List<Method> Methods { get; private set; } = new List<Method>();

        /// <summary>The brand, control unit and protocols the user chose.</summary>
        public UserSelectedProtocol UserSelectedProtocol { get; set; } = new UserSelectedProtocol();

        /// <summary>
        /// Reads the database the first time it is called and raises Ready; later calls do nothing.
        /// A read that fails throws and is tried again on the next call.
        /// </summary>
        public void ImportDatabase()
        {
            if (Interlocked.CompareExchange(ref imported, 1, 0) != 0)
            {
                return;
            }

            try
            {
                List<Method> methods = JsonConvert.DeserializeObject<List<Method>>(File.ReadAllText(DatabasePath)) ?? new List<Method>();

                foreach (Method method in methods)
                {
                    method.HaveObdFlashProtocol &= !IsFilteredOut(method.ObdFlashProtocolBetaLevel);
                    method.HaveBenchFlashProtocol &= !IsFilteredOut(method.BenchFlashProtocolBetaLevel);
                    method.HaveBootFlashProtocol &= !IsFilteredOut(method.BootFlashProtocolBetaLevel);
                    method.Protocols = method.Protocols.Where(p => !IsFilteredOut(p.BetaLevel)).ToList();
                }

                Methods = methods;
            }
            catch
            {
                imported = 0;
                throw;
            }

            Ready(this, EventArgs.Empty);
        }

        private bool IsFilteredOut(int betaLevel)
        {
            return (FilterOutPrivateBeta && betaLevel == PrivateBetaLevel)
                || (FilterOutPublicBeta && betaLevel == PublicBetaLevel)
                || (FilterOutDev && betaLevel == DevLevel);
        }
    }

    /// <summary>A control unit of a brand and the ways (OBD, bench, boot) and protocols to reach it.</summary>
    public class Method
    {
        public string VehicleBrand { get; set; }

        public string ControlUnitSupplier { get; set; }

        public string ControlUnitName { get; set; }

        public string ControlUnitProcessor { get; set; }

        /// <summary>"petrol", "diesel" or "gearbox".</summary>
        public string ControlUnitCategory { get; set; }

        /// <summary>Sort order of the categories: engines first, then gearboxes, then the rest.</summary>
        [JsonIgnore]
        public int ControlUnitCategoryWeight
        {
            get
            {
                int weight = Array.IndexOf(new[] { "petrol", "diesel", "gearbox" }, (ControlUnitCategory ?? string.Empty).ToLower());
                return weight < 0 ? 3 : weight;
            }
        }

        [JsonIgnore]
        public string ControlUnit
        {
            get { return ControlUnitSupplier + " " + ControlUnitName; }
        }

        public bool HaveObdFlashProtocol { get; set; }

        public int ObdFlashProtocolBetaLevel { get; set; }

        public bool HaveBenchFlashProtocol { get; set; }

        public int BenchFlashProtocolBetaLevel { get; set; }

        public bool HaveBootFlashProtocol { get; set; }

        public int BootFlashProtocolBetaLevel { get; set; }

        public List<Protocol> Protocols { get; set; } = new List<Protocol>();
    }

    /// <summary>A protocol of a control unit: what it does and the arguments the protocol library takes.</summary>
    public class Protocol
    {
        public string Name { get; set; }

        public int BetaLevel { get; set; }

        public bool IsFlashProtocol { get; set; }

        public bool IsPasswordProtocol { get; set; }

        public bool IsDiagnosticProtocol { get; set; }

        public bool IsDataloggingProtocol { get; set; }

        public bool IsOemDataloggingProtocol { get; set; }

        public bool IsOemDiagProtocol { get; set; }

        public bool IsDynoModeSupported { get; set; }

        public string PrimaryArgument { get; set; } = string.Empty;

        public string SecondaryArgument { get; set; } = string.Empty;

        public bool IsMasterSlave { get; set; }

        public bool CanBeFlashedToOriginal { get; set; }

        public bool CanBeCoded { get; set; }

        public bool IsEepromFlashable { get; set; }
    }

    public class Brand
    {
        public string LongName { get; set; } = string.Empty;
    }

    public class ControlUnit
    {
        public string Supplier { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Processor { get; set; } = string.Empty;

        /// <summary>"petrol", "diesel" or "gearbox".</summary>
        public string BasicCategory { get; set; } = string.Empty;
    }

    /// <summary>The user's choice: brand, control unit, the flash protocol and the unit's password and diagnostic protocols.</summary>
    public class UserSelectedProtocol
    {
        public UserSelectedProtocol()
        { }

        public UserSelectedProtocol(Method method, Protocol flashProtocol)
        {
            Brand = new Brand { LongName = method.VehicleBrand };
            ControlUnit = new ControlUnit { Supplier = method.ControlUnitSupplier, Name = method.ControlUnitName, Processor = method.ControlUnitProcessor, BasicCategory = method.ControlUnitCategory };
            FlashProtocol = flashProtocol;
            PasswordProtocol = method.Protocols.FirstOrDefault(p => p.IsPasswordProtocol) ?? new Protocol();
            DiagProtocol = method.Protocols.FirstOrDefault(p => p.IsDiagnosticProtocol) ?? new Protocol();
        }

        public Brand Brand { get; set; } = new Brand();

        public ControlUnit ControlUnit { get; set; } = new ControlUnit();

        public Protocol FlashProtocol { get; set; } = new Protocol();

        public Protocol PasswordProtocol { get; set; } = new Protocol();

        public Protocol DiagProtocol { get; set; } = new Protocol();
    }

    /// <summary>An operation done on a control unit, for the list of operations (ListOfOperationsConverter).</summary>
    public class CompletedOperation
    {
        public string OperationType { get; set; }

        public string OperationPath { get; set; }
    }

    public static class Helper
    {
        /// <summary>API version of the database logic (not of the file).</summary>
        public static string DatabaseApiVersion
        {
            get { return "1.0"; }
        }
    }
}
