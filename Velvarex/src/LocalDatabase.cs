/*
 * Writing sets one connection string on SutData, ChasData and Corrector at once; reading returns
 * only Corrector's value.
 */
namespace Velvarex
{
    public class LocalDatabase
    {
        public static string ConnectionString
        {
            get
            {
                return Corrector.ConnectionString;
            }
            set
            {
                SutData.ConnectionString = value;
                ChasData.ConnectionString = value;
                Corrector.ConnectionString = value;
            }
        }
    }
}
