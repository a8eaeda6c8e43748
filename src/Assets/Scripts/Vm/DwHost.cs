/*
 * IDwHost is the surface a DwVm calls for windows, text, input, pictures, sound, map edits, random
 * numbers, far calls and unknown opcodes. DwNullHost implements all of it with no output and fixed
 * answers; every member is virtual so a subclass can override just the ones it needs.
 */
namespace DragonWars.Vm {
    public interface IDwHost {
        void OpenWindow(int x, int y, int w, int h);
        void CloseWindow();
        void ClearText();
        void Print(string text);
        void PrintTitle(string text);
        void SetCursor(int op, int a, int b);
        int WaitKey();
        bool YesNo();
        int Menu(DwMenuSpec spec);
        string ReadLine(int maxLen);
        void ShowPicture(int id);
        void Sound(int id);
        void RedrawView();
        void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2);
        int Random16();
        bool OnFarCall(DwVm vm, DwFarCall call);
        void UnknownOp(DwVm vm, int op, byte[] operands);
        void Quit();
    }

    /// <summary>
    /// A host that draws nothing and answers every prompt with a fixed choice.
    /// </summary>
    public class DwNullHost : IDwHost {
        /// <summary>
        /// Fixed seed 1 makes Random16 repeat the same sequence on every run.
        /// </summary>
        private readonly System.Random rng = new System.Random(1);

        public virtual void OpenWindow(int x, int y, int w, int h) { }
        public virtual void CloseWindow() { }
        public virtual void ClearText() { }
        public virtual void Print(string text) { }
        public virtual void PrintTitle(string text) { }
        public virtual void SetCursor(int op, int a, int b) { }

        public virtual int WaitKey() {
            return 141;
        }

        public virtual bool YesNo() {
            return true;
        }

        public virtual int Menu(DwMenuSpec spec) {
            foreach (var e in spec.Entries) {
                // The first Key or Range entry decides: its Lo with the high bit set, e.g. Lo 65
                // gives 193.
                if (e.Kind == DwMenuKind.Key || e.Kind == DwMenuKind.Range) return 128 | e.Lo;
                if (e.Kind == DwMenuKind.Party) return 177;
            }
            // An empty list, or one with only other kinds, yields 155.
            return 155;
        }

        public virtual string ReadLine(int maxLen) {
            return "";
        }

        public virtual void ShowPicture(int id) { }
        public virtual void Sound(int id) { }
        public virtual void RedrawView() { }
        public virtual void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2) { }

        public virtual int Random16() {
            // Upper bound is exclusive, so results span 0 to 65535.
            return rng.Next(0, 65536);
        }

        public virtual bool OnFarCall(DwVm vm, DwFarCall call) {
            // Handles no far call and reports false.
            return false;
        }

        public virtual void UnknownOp(DwVm vm, int op, byte[] operands) { }
        public virtual void Quit() { }
    }
}
