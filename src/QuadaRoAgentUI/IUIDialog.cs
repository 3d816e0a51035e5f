using QuadaRoAgentUI.Interactions;

namespace QuadaRoAgentUI
{
    public interface IUIDialog
    {
        void Show(bool show);

        void Clear();

        /// <summary>
        /// Throws ArgumentException when a row of that name is already listed.
        /// </summary>
        void Add(Info info);
    }
}
