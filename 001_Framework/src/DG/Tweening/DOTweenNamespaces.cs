// TweenerAndSequence.cs importa estes namespaces do DOTween; nada deles e usado aqui, so precisam existir.
namespace DG.Tweening.Core.Enums { }

namespace DG.Tweening.Plugins.Options { }
