/*
 * Resolves a fixed list of extension class names into Type objects by searching every loaded
 * assembly. The found types are exposed for XLua reflection, and the unmatched names are exposed
 * separately. Resolution runs lazily on the first read of either property and is cached in two
 * static lists. The found list keeps the name list's order, and assemblies loaded after that first
 * read are never searched.
 */
using System;
using System.Collections.Generic;
using XLua;

namespace MinoNo.Boot
{
    // Classes de extensao que o XLua deve conhecer por reflexao, resolvidas por
    // nome nos assemblies carregados.
    public static class XLuaReflectionConfig
    {
        // Nomes das classes de extensao, em ordem.
        public static readonly string[] ExtensionClassNames = new string[]
        {
            "Framework.TransformEx",
            "Framework.GameObjectEx",
            "Framework.RectTransformEx",
            "Framework.GraphicEx",
            "Framework.ScrollRectEx",
            "Framework.AnimationEx",
            "Framework.AnimatorEx",
            "ArrayExt",
            "VectorExtensions",
            "UIDropDownEx",
            "DynamicScene.BoundsEx",
            "DG.Tweening.ShortcutExtensions",
            "DG.Tweening.ShortcutExtensions43",
            "DG.Tweening.ShortcutExtensions46",
            "DG.Tweening.ShortcutExtensions50",
            "DG.Tweening.ShortcutExtensionsPro",
            "DG.Tweening.TweenExtensions",
            "DG.Tweening.TweenSettingsExtensions",
            "DG.Tweening.DOTweenAnimationExtensions",
        };

        /// <summary>
        /// Both lists stay null until Resolve runs, and s_Found also serves as the resolved flag.
        /// </summary>
        static List<Type> s_Found;
        static List<string> s_Missing;

        // Tipos encontrados, resolvidos na primeira leitura.
        [ReflectionUse]
        public static IEnumerable<Type> ExtensionClasses
        {
            get { Resolve(); return s_Found; }
        }

        // Nomes que nao foram encontrados em nenhum assembly carregado.
        public static IList<string> Missing
        {
            get { Resolve(); return s_Missing; }
        }

        static void Resolve()
        {
            if (s_Found != null) return;
            var found = new List<Type>();
            var missing = new List<string>();
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (string name in ExtensionClassNames)
            {
                Type t = null;
                // The first assembly that contains the name wins. GetType with throwOnError false
                // returns null for absent names, so a name must be fully namespace-qualified to
                // match.
                foreach (var a in asms)
                {
                    t = a.GetType(name, false);
                    if (t != null) break;
                }
                if (t != null) found.Add(t);
                else missing.Add(name);
            }
            // s_Found is assigned last because its null check marks resolution as done, so
            // s_Missing is already set whenever s_Found is.
            s_Missing = missing;
            s_Found = found;
        }
    }
}
