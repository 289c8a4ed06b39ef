/*
 * Passes saving, loading and deleting of a password straight to IPlatform.Current. Load and delete
 * take no user, so the running platform decides which entry they reach.
 */
using System.Net.NetworkInformation;
using SlideDeckManager.Platform;
namespace SlideDeckManager.Services;

public static class CredentialStore
{
    public static void SavePassword(string user, string password) =>
        IPlatform.Current.SavePassword(user, password);

    public static string LoadPassword() => IPlatform.Current.LoadPassword();

    public static void Delete() => IPlatform.Current.DeletePassword();
}
