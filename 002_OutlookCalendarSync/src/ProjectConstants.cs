namespace OutlookCalendarSync
{
	/// <summary>
	/// Holds the key material for checking license files and the switch that chooses between the
	/// production and development key.
	/// </summary>
	class ProjectConstants
	{
		/// <summary>
		/// Can be used to explicitly set the UseDevelopmentMode value to true or false. By default it's false.
		/// </summary>
		internal static bool UseDevelopmentMode = false;


		/// <summary>
		/// Production key used to verify shipped license files. It is a PEM block, so the header,
		/// footer and line breaks are part of the value.
		/// </summary>
		internal const string LicenseSigningPublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAnS7ZsA3dCEkSCFTzdKuI
u9bxqojIKpnzz5i/w+bFIvvoSCxqU6RpiOEh0KtajBsma/aMO88ZaAKeE/fRbc9R
/XfS/CxOZNqq9IyKwnDVerakVFtecPy5HuJrTXDApIq+kaVquXzP61ch9E9p9PeV
axDZtomSpy4Qdlm7xZxbajiqpn9nacSdwd0j0yIVPswphz+v+S+2PsFYeNEa9frd
0MrJUwmuQAYgGIPY1BmT4gcXOo0GprCPYyeVTCkIqwL5IM738JX1qetZKM7+nnPB
sH2L1dnoPp6GjgZyMH6toaV4yPGPGxSZgvI7ESQfNLtfB/WAQbYLyAKL0jPgWYgO
nQIDAQAB
-----END PUBLIC KEY-----";

		/// <summary>
		/// Key used only when UseDevelopmentMode is true.
		/// </summary>
		internal const string LicenseSigningPublicKeyPemDev = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAnS7ZsA3dCEkSCFTzdKuI
u9bxqojIKpnzz5i/w+bFIvvoSCxqU6RpiOEh0KtajBsma/aMO88ZaAKeE/fRbc9R
/XfS/CxOZNqq9IyKwnDVerakVFtecPy5HuJrTXDApIq+kaVquXzP61ch9E9p9PeV
axDZtomSpy4Qdlm7xZxbajiqpn9nacSdwd0j0yIVPswphz+v+S+2PsFYeNEa9frd
0MrJUwmuQAYgGIPY1BmT4gcXOo0GprCPYyeVTCkIqwL5IM738JX1qetZKM7+nnPB
sH2L1dnoPp6GjgZyMH6toaV4yPGPGxSZgvI7ESQfNLtfB/WAQbYLyAKL0jPgWYgO
nQIDAQAB
-----END PUBLIC KEY-----";

		/// <summary>
		/// Gets the license signing public key PEM. When in development mode, returns the development key so license files
		/// can be validated locally. Otherwise returns the production key used to verify shipped license files.
		/// </summary>
		internal static string GetLicenseSigningPublicKeyPem()
		{
			// Read on every call, so setting UseDevelopmentMode at runtime changes the key for any
			// later validation.
			if (ProjectConstants.UseDevelopmentMode)
			{
				return LicenseSigningPublicKeyPemDev;
			}
			else { 
				return LicenseSigningPublicKeyPem;
			}
        }
	}
}
