// Stand-in for a device that the IDE talks to: certificate stores in memory per trust level, three
// scenarios, and self-signed certificates made with BouncyCastle on a background thread.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

using PELTELOR.ElreVia.Core.Security;

namespace PELTELOR.ElreVia.Core.Online
{
    /// <summary>
    /// A certificate as a device hands it out.
    /// </summary>
    public class DeviceCertificate : X509Certificate2, IX509CustomCertificate
    {
        public DeviceCertificate(byte[] rawData)
            : base(rawData)
        {
        }

        public string AccessPlcThumbprint()
        {
            return this.Thumbprint.ToLowerInvariant();
        }
    }

    public class X509Scenario : IX509Scenario
    {
        public X509Scenario(int id, string name, string component)
        {
            this.ID = id;
            this.Name = name;
            this.Component = component;
        }

        public int ID { get; private set; }

        public string Name { get; private set; }

        public string Component { get; private set; }

        public X509Certificate2 Certificate { get; set; }
    }

    /// <summary>
    /// A simulated device. Every certificate call needs an owner connected by SharedConnect.
    /// </summary>
    public class SimulatedDevice : IOnlineDevice3, IOnlineX509CertificateAgent
    {
        private readonly string _name;
        private readonly List<object> _owners = new List<object>();
        private readonly Dictionary<X509TrustLevel, List<DeviceCertificate>> _stores = new Dictionary<X509TrustLevel, List<DeviceCertificate>>();
        private readonly Dictionary<ushort, Task> _operations = new Dictionary<ushort, Task>();
        private ushort _lastHandle;

        public SimulatedDevice(string name)
        {
            this._name = name;
            foreach (X509TrustLevel trustLevel in Enum.GetValues(typeof(X509TrustLevel)))
            {
                this._stores[trustLevel] = new List<DeviceCertificate>();
            }
            this.Scenarios = new List<X509Scenario>();
            this.Scenarios.Add(new X509Scenario(1, "Web server", "WebServer"));
            this.Scenarios.Add(new X509Scenario(2, "OPC UA server", "OpcUaServer"));
            this.Scenarios.Add(new X509Scenario(3, "", "Encrypted communication"));
            this.Create(this.Scenarios[0], 2048, 365);
        }

        /// <summary>
        /// The device's scenarios, as set up at start.
        /// </summary>
        public List<X509Scenario> Scenarios { get; private set; }

        public bool IsConnected
        {
            get { return this._owners.Count > 0; }
        }

        public void SharedConnect(object owner)
        {
            this._owners.Add(owner);
        }

        public void SharedDisconnect(object owner)
        {
            this._owners.Remove(owner);
        }

        public X509Certificate2[] GetCertificates(X509TrustLevel trustLevel)
        {
            this.CheckConnected();
            lock (this._stores)
            {
                return this._stores[trustLevel].ToArray();
            }
        }

        public IX509Scenario[] GetScenarios()
        {
            this.CheckConnected();
            lock (this._stores)
            {
                return this.Scenarios.ToArray();
            }
        }

        public void DownloadCert(X509Certificate2 certificate, X509TrustLevel trustLevel, object reserved)
        {
            this.CheckConnected();
            DeviceCertificate deviceCertificate = new DeviceCertificate(certificate.RawData);
            lock (this._stores)
            {
                this._stores[trustLevel].RemoveAll(c => c.Thumbprint == deviceCertificate.Thumbprint);
                this._stores[trustLevel].Add(deviceCertificate);
            }
        }

        public void DeleteCert(string thumbprint, X509TrustLevel trustLevel, bool synchronous, object reserved)
        {
            lock (this._stores)
            {
                DeviceCertificate certificate = this.Find(thumbprint, trustLevel);
                this._stores[trustLevel].Remove(certificate);
                foreach (X509Scenario scenario in this.Scenarios)
                {
                    if (scenario.Certificate == certificate)
                    {
                        scenario.Certificate = null;
                    }
                }
            }
        }

        public void MoveCert(string thumbprint, X509TrustLevel from, X509TrustLevel to, object reserved1, object reserved2)
        {
            lock (this._stores)
            {
                DeviceCertificate certificate = this.Find(thumbprint, from);
                this._stores[from].Remove(certificate);
                this._stores[to].Add(certificate);
            }
        }

        public ushort CreateSelfSignedCert(int scenarioId, int keyLength, int validityDays, object reserved)
        {
            this.CheckConnected();
            X509Scenario scenario = this.Scenarios.Find(s => s.ID == scenarioId);
            if (scenario == null)
            {
                return 0xffff;
            }
            ushort handle = ++this._lastHandle;
            this._operations[handle] = Task.Run(() => this.Create(scenario, keyLength, validityDays));
            return handle;
        }

        public OnlineX509CertStates CheckCertOperation(ushort handle, OnlineX509Operation operation, bool requestSync)
        {
            this.CheckConnected();
            Task task;
            if (!this._operations.TryGetValue(handle, out task))
            {
                return OnlineX509CertStates.Unknown;
            }
            if (!task.IsCompleted)
            {
                return OnlineX509CertStates.Operating;
            }
            return task.IsFaulted ? OnlineX509CertStates.Failed : OnlineX509CertStates.Synchronized;
        }

        private void CheckConnected()
        {
            if (!this.IsConnected)
            {
                throw new InvalidOperationException(this._name + " is not connected.");
            }
        }

        private DeviceCertificate Find(string thumbprint, X509TrustLevel trustLevel)
        {
            this.CheckConnected();
            DeviceCertificate certificate = this._stores[trustLevel].Find(c => c.AccessPlcThumbprint() == thumbprint);
            if (certificate == null)
            {
                throw new InvalidOperationException("No certificate " + thumbprint + " in the store " + trustLevel + " of " + this._name + ".");
            }
            return certificate;
        }

        /// <summary>
        /// Makes an RSA key of the given length and a self-signed certificate for the scenario,
        /// and puts it in the own store and the scenario.
        /// </summary>
        private void Create(X509Scenario scenario, int keyLength, int validityDays)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, keyLength));
            AsymmetricCipherKeyPair keyPair = keyGenerator.GenerateKeyPair();

            X509Name name = new X509Name("CN=" + this._name + " " + (scenario.Name == "" ? scenario.Component : scenario.Name));
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(63, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow);
            generator.SetNotAfter(DateTime.UtcNow.AddDays(validityDays));
            generator.SetPublicKey(keyPair.Public);
            DeviceCertificate certificate = new DeviceCertificate(
                generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random)).GetEncoded());

            lock (this._stores)
            {
                this._stores[X509TrustLevel.Own].Add(certificate);
                scenario.Certificate = certificate;
            }
        }
    }
}
