// Stand-in for QlClr.Otp, the one-time-password part of the sensor vendor's managed library: the
// device's three OTP modules, token filters and token import, with only the members SynoLio calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QlClr.Otp
{
    public enum ModuleType
    {
        RsaSecurid = 1,
        Oath = 2,
        Vip = 3,
        ANY = 255
    }

    public enum ModuleStorageType
    {
        Software = 1,
        Hardware = 2,
        ANY = 255
    }

    /// <summary>
    /// ANY in a field matches every value. Every module of this device works and none is
    /// overridden, so the two flags (include modules that do not work, include overridden ones)
    /// select nothing here.
    /// </summary>
    public class ModuleFilter
    {
        public ModuleFilter(ModuleType type, ModuleStorageType storageType, bool includeNotWorking, bool includeOverridden)
        {
            Type = type;
            StorageType = storageType;
        }

        public ModuleType Type { get; }
        public ModuleStorageType StorageType { get; }

        internal bool Matches(Module module)
        {
            return (Type == ModuleType.ANY || Type == module.Type)
                && (StorageType == ModuleStorageType.ANY || StorageType == module.StorageType);
        }
    }

    public class Module
    {
        static readonly Module[] All =
        {
            new Module(ModuleType.RsaSecurid, ModuleStorageType.Software),
            new Module(ModuleType.Oath, ModuleStorageType.Hardware),
            new Module(ModuleType.Vip, ModuleStorageType.Software),
        };

        Module(ModuleType type, ModuleStorageType storageType)
        {
            Type = type;
            StorageType = storageType;
        }

        public ModuleType Type { get; }
        public ModuleStorageType StorageType { get; }

        public static List<Module> ListModules(ModuleFilter filter)
        {
            return All.Where(filter.Matches).ToList();
        }
    }

    public class Token
    {
        internal Token(Module module, string name, UserId owner, string secret, ulong counter)
        {
            Module = module;
            Name = name;
            Owner = owner;
            Secret = secret;
            Counter = counter;
        }

        public Module Module { get; }
        public string Name { get; }
        public UserId Owner { get; }

        /// <summary>
        /// The RSA client key or the OATH seed; null for VIP.
        /// </summary>
        public string Secret { get; }

        public ulong Counter { get; }

        public static List<Token> FilterTokens(List<Token> tokens, ModuleFilter filter)
        {
            return tokens.Where(t => filter.Matches(t.Module)).ToList();
        }
    }

    /// <summary>
    /// Builds tokens for the user whose passport it holds, each on a module of its own kind.
    /// </summary>
    public class TokenCreator
    {
        readonly UserId mPassport;

        public TokenCreator(UserId passport)
        {
            mPassport = passport;
        }

        public Token ImportRsaSecurid(Module module, string name, bool assignPin, string clientKey, string nextCode, string pin, bool extractKey)
        {
            return Create(module, ModuleType.RsaSecurid, name, clientKey, 0);
        }

        public Token ImportOath(Module module, string name, string seed, ulong counter)
        {
            return Create(module, ModuleType.Oath, name, seed, counter);
        }

        public Token ImportVip(Module module, string name)
        {
            return Create(module, ModuleType.Vip, name, null, 0);
        }

        Token Create(Module module, ModuleType type, string name, string secret, ulong counter)
        {
            if (module.Type != type)
            {
                throw new ArgumentException("The module does not hold " + type + " tokens.", nameof(module));
            }
            return new Token(module, name, mPassport, secret, counter);
        }
    }
}
