/*
 * Exposes each build setting as a static readonly field, so every value is fixed once the class is
 * first used and any code can read it without an instance.
 */
using System;
using System.Security.Cryptography;

namespace JalnoZo {
    static class BuildInfo {
        public static readonly string Version = "1.0.13";
#if TEST
        // The test build talks to the stand-ins in stubs/ on this machine.
        public static readonly string ApiUrl = "http://127.0.0.1:18080/dms.php?p=api";
        public static readonly string UpdateUrl = "http://127.0.0.1:18081/release/";
#else
        public static readonly string ApiUrl = "https://service.example/dms.php?p=api";
        public static readonly string UpdateUrl = "https://service.example/clib/drop/release/";
#endif
        /// <summary>
        /// RSA public key in the .NET XML key format, holding only a base64 modulus and exponent,
        /// so it can verify signatures but never create them.
        /// </summary>
        public static readonly string PublicKey = "<RSAKeyValue><Modulus>3ZEafS3PzTLd3ZkE1di7NhotUY5z1p69KDdvMk3AVn6tM+Q18KXSqLMjzJQ+qW6ielbE1m9OJFdVzfIdBhtXMPY/znGaBhaw9kITCe28b3oerzYIVr4+9vHldSMAerdrFBPM40TX4KiRQa0r/n1pgdd8kbm++iR+aV15xcr7JSAnBxvE5/YhAW4AKIcatnR6OXgau8TewumntM50UpBWLnMXSmxhJsnxrgN+sm3+xPQ1cVLS+ZZWxM8KyOlYij69iD6Co2XK2kJ+Z744Ucd1Bwn55d0GBTdIO6olHR4uPG7tyRS9NmRyDU87Xv7iKs1UG9tBFhDIIE2c1tHWlTrcWtyeT331DJwsVrV+3nD3siqcaReI8cQUyUD6xsj1ujl0RP4tdFdY+M2ep2/XzWEqvur72m3KOQdt2TOgXNVb50zsymiAqUcXvhxTj+Vfc3TP5P5FOsOx4c4xuVDPytx/yVqUt5xZd1XA/sTepm5hk4oXG/KzOJKknE/hb8z86DBN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#if TEST
        public static readonly bool IsTest = true;
#else
        public static readonly bool IsTest = false;
#endif
    }
}
