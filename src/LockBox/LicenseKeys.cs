/*
 * Holds a public key as PEM text in a constant, for use elsewhere in the program.
 */
namespace LockBox;

internal static class LicenseKeys
{
    /// <summary>
    /// The raw string literal keeps the PEM armor lines and line breaks exactly as written.
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsasz//OPj/rOhOhxC345
Sz/4L1YkRV1wUKML293TS7Q3yqaBJrPuDasbBMQUpCVni17+2zJuv2hYTiroHHG5
iq2dYE1UIXeSt3Kue/Kqw0pPc1ot63zpfknKEWkq6AJJtb2z5W3JjHLyAoEuV8HE
5VvcLacAHO4r2icrc4GsKp2Fi41oIU+3k282gCepqPTK6gTHO6S4mR9O5QD1y50Y
0zRPlaEag13eVWeOj6MmWoIjqjTwS0PSe6YK0N4okjEiRsoIVWMr01zjI6X4in3L
v6hk3QaIpK+RmuVoig/ZVqDvE8i2dldUjsqtxxZXmA4oURglJLFJsjS5MaLqBhOC
evY5/kTjCqxTyCUfN38LxUKzG5yur3r9LNMNd//38EC/pyWHxlChBi5YOBVuwcil
IfISA0bpWz02oymaXfDkdcTknS5LeGyD+1+X5CH5nyYM3g45m78+NzMRLmgxXvp0
6uoox1FjQdIDAXNzLYlnkx41eiZFLO37AY6DWkc3QgsRAgMBAAE=
-----END PUBLIC KEY-----
""";
}
