/*
 * Defines five license states, numbered zero through four in declaration order.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalteTo.App.Services
{
    public enum LicenseState
    {
        /// <summary>
        /// Zero, so an unassigned LicenseState field holds None.
        /// </summary>
        None,
        Starting,
        Active,
        Grace,
        Locked
    }
}
