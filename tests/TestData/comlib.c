/* A COM DLL stand-in for the tests: only its resources matter. */
int __stdcall DllMainCRTStartup(void *module, unsigned long reason, void *reserved) { return 1; }
__declspec(dllexport) long __stdcall DllGetClassObject(void *clsid, void *iid, void **result) { return 0x80040111L; }
