/*
 * Exception for data-layer errors. The enum overload localizes its message through the
 * "ENUM_"+code key and records the code name under Data["code"].
 */
using BrileDex.Core.Resources;
using System;

namespace BrileDex.iDSecure.db {
    public class DALException : Exception {
        public DALException(Enum code, string cErro):base(Localization.TranslateArgs("ENUM_"+code.ToString(), cErro)) {
            Data["code"] = code.ToString();
        }
        public DALException(string cErro) : base(cErro) {
        }
        public DALException(string cErro, Exception ex) : base(cErro, ex) {
        }
    }
}
