/*
 * Contract for asynchronously setting and reading string values by key, with an optional day count
 * and a default argument.
 */
using System.Threading.Tasks;

namespace DalveNia.Interfaces;

public interface ICookie
{
    Task SetValue(string key, string value, int? days = null);
    Task<string> GetValue(string key, string def = "");
}
