/*
 * Keeps process-wide settings that other code can reassign: three working folders, all starting at
 * the user's Personal (Documents) folder, and the last live video name, which starts empty.
 */
using System;

namespace FennoVex
{
    static class GlobalVars
    {
        internal static string PatchDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        internal static string VideoDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        internal static string StreamDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        internal static string LastLiveVideo = "";
        
    }
}
