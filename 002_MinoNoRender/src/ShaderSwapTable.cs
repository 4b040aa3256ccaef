using System;
using UnityEngine;

namespace MinoNo.Render
{
    /// <summary>
    /// Tabela de substituicao de shaders: o bundle original traz com os materiais shaders
    /// Built-in que nao existem no URP. O material recebe o shader equivalente do projeto ja
    /// portado para URP 17. Cada entrada lista o shader de origem (Built-in) e o destino.
    /// Editavel no asset sem rebuild de codigo.
    /// </summary>
    public sealed class ShaderSwapTable : ScriptableObject
    {
        /// <summary>Caminho de Resources onde o bootstrap carrega a tabela pronta.</summary>
        public const string ResourcePath = "MinoNo/ShaderSwapTable";

        [Serializable]
        public struct Entry
        {
            [Tooltip("Nome do shader no APK (o que o material traz do bundle)")]
            public string originalName;
            /// <summary>
            /// Used when several originals share one shader name, to tell them apart by a property
            /// that only one of them has.
            /// </summary>
            [Tooltip("Opcional: propriedade que so existe numa das versoes do original (shaders com nome repetido)")]
            public string discriminatorProperty;
            [Tooltip("Shader portado (URP 17) que substitui o original")]
            public Shader replacement;
            [Tooltip("De onde veio: port | builtin | notRendered")]
            public string kind;
        }

        /// <summary>
        /// A new asset starts with zero entries rather than null, so code can loop over entries
        /// without a null check.
        /// </summary>
        public Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Gives an invisible result where the original drew nothing, instead of magenta.
        /// </summary>
        [Tooltip("Shaders que o URP do original NAO desenhava (passes ForwardBase/Deferred do Built-in): os materiais recebem este shader, que tambem nao desenha, em vez do shader de erro (magenta)")]
        public Shader notRendered;
        [Tooltip("Opcional (diagnostico): substituto sem luz para shaders ainda sem port, opaco e transparente")]
        public Shader unportedOpaque, unportedTransparent;
    }
}
