namespace Framework
{
    /// <summary>Ciclo de vida repassado pelo Main aos modulos que nao sao componentes.</summary>
    public interface IMonoBehaviour
    {
        void Awake();
        void Start();
        void Update();
        void LateUpdate();
        void FixedUpdate();
    }
}
