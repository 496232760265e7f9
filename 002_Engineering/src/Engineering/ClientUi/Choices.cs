/*
 * Choice values for unsaved-work prompts and close requests, each with Cancel as the default
 * value.
 */
namespace Engineering.ClientUi {
    enum UnsavedChoice { Cancel, Save, Discard }
    enum CloseChoice { Cancel, Hide, Exit }
}
