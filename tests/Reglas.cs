using System;
using System.IO;
using System.Net;
using Xunit;

namespace Renrivia {
    public class Reglas {
        [Fact]
        public void PrefijoCuentaLosBitsDeLaMascara() {
            Assert.Equal(24, Apariencia.Prefijo(IPAddress.Parse("255.255.255.0")));
        }
    }
}
