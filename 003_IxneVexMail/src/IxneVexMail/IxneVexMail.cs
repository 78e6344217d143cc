using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
namespace IxneVexMail
{
}
