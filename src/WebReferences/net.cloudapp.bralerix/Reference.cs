// Stands in for the generated web reference proxy (Visual Studio "Web References", wsdl.exe
// Reference.cs) of the licence web service at net.cloudapp.bralerix, which the first commit does
// not include. It holds only what the app uses: MainActivity constructs a LicenseService and an
// ActivationKeyType and calls nothing on them. Constructing a SOAP proxy does not contact its
// server. The server is not reachable from this build, so any service method added here must fail
// as a real proxy does when its server cannot be reached (throw System.Net.WebException) and must
// never report a licence as valid.
namespace CyclopsLoggerAndroid.net.cloudapp.bralerix
{
    public partial class LicenseService
    {
        public LicenseService()
        {
        }
    }

    public partial class ActivationKeyType
    {
    }
}
