using System.IO;
using Framework;
using MinoNo.Boot;
using UnityEngine;

namespace MinoNo.Render
{
    /// <summary>
    /// Liga a parte grafica no boot (MinoNoBoot.WireEngineSeams): nivel inicial, relatorio,
    /// pacote de personagens e pacote HD, com os logs no BootLog.
    /// Options (BootConfig.Get): Gfx (default tier), GfxForce (forced tier), GfxMenu (default 1),
    /// GfxReport, GfxTune, GfxDev, CharPack (folder), HdPack (folder list, "cdn" or http URL),
    /// HdTarget.
    /// </summary>
    public static class GfxBoot
    {
        public static void Start(MonoBehaviour host, BootConfig cfg)
        {
            GraphicsTier.Log = BootLog.Write;
            HdPack.Log = BootLog.Write;
            GraphicsTier.DevTools = BootConfig.Get("GfxDev", "0") == "1";
            bool report = BootConfig.Get("GfxReport", "0") == "1";
            // O relatorio vai para o log do boot: desempenho (GfxStats) e eventos do HD.
            if (report)
            {
                GraphicsTier.Report += json => BootLog.Write("gfx-report", json);
                HdPack.Report += json => BootLog.Write("hd-report", json);
            }
            GraphicsTier.Startup(BootConfig.Get("Gfx", null), BootConfig.Get("GfxForce", null),
                BootConfig.Get("GfxMenu", "1") == "1", report, BootConfig.Get("GfxTune", null));

            // O pacote HD confere cada troca com o bundle original do jogo.
            HdPack.BaseVersionOf = BaseVersion;
            HdPack.BaseFileOf = BaseFile;
            // Antes do HD: as texturas do pacote de personagens ficam fora das trocas.
            CharPack.Configure(BootConfig.Get("CharPack", null));
            HdPack.Configure(host, BootConfig.Get("HdPack", null), BootConfig.Get("HdTarget", null));
        }

        /// <summary>
        /// Version of the bundle in the loaded bundle list, or -1 (no check) when there is no list
        /// or the bundle is not in it.
        /// </summary>
        static int BaseVersion(string bundle)
        {
            Bundles list = HotUpdatePorcessMgr.localBundles;
            Bundles.Info info = list != null ? list.GetInfo(bundle) : null;
            return info != null ? info.version : -1;
        }

        /// <summary>
        /// The file the game opens for the original bundle, by the rules of BundleManager's
        /// LoadFromFile: a hot update's own copy, the local hot-update folder, else
        /// StreamingAssets; a bundle inside the APK gives the APK and the entry's offset.
        /// </summary>
        static bool BaseFile(string bundle, out string file, out long offset)
        {
            file = BundleManager.OriginalFilePath(bundle);
            offset = 0L;
            string apk;
            ulong at;
            if (ApkBundleIndex.TryResolve(file, out apk, out at))
            {
                file = apk;
                offset = (long)at;
                return true;
            }
            return File.Exists(file);
        }
    }
}
