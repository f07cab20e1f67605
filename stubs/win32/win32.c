/* BẢN THAY THẾ các hàm Windows (user32.dll, kernel32.dll, ntdll.dll) mà launcher gọi, cho Mono trên Linux.
 * Dựng thành libuser32.so, libkernel32.so, libntdll.so cạnh WelbeNor.exe. Hàm cửa sổ: thành công, không làm gì;
 * FindWindow không thấy cửa sổ nào; SetWindowsHookEx trả về một handle và không bao giờ gọi lại;
 * NtQuerySystemInformation trả về bảng handle rỗng. */
#include <stdint.h>
#include <string.h>

typedef void *HWND;
typedef struct { int x, y; } POINT;
#define XUAT __attribute__((visibility("default")))
#define BIET_DANH(ten, goc) XUAT __typeof__(goc) ten __attribute__((alias(#goc)));

/* user32 */
XUAT HWND SetParent(HWND con, HWND cha) { (void)con; return cha; }
XUAT int GetWindowLong(HWND h, int i) { (void)h; (void)i; return 0; }
XUAT int SetWindowLong(HWND h, int i, int v) { (void)h; (void)i; (void)v; return 0; }
XUAT int SetMenu(HWND h, HWND menu) { (void)h; (void)menu; return 1; }
XUAT int MoveWindow(HWND h, int x, int y, int w, int hh, int ve) { (void)h; (void)x; (void)y; (void)w; (void)hh; (void)ve; return 1; }
XUAT int ShowWindow(HWND h, int lenh) { (void)h; (void)lenh; return 1; }
XUAT HWND SetFocus(HWND h) { return h; }
XUAT int ReleaseCapture(void) { return 1; }
XUAT HWND FindWindow(const uint16_t *lop, const uint16_t *tieuDe) { (void)lop; (void)tieuDe; return 0; }
BIET_DANH(FindWindowW, FindWindow)
XUAT int SetForegroundWindow(HWND h) { (void)h; return 1; }
XUAT intptr_t SendMessage(HWND h, int tin, intptr_t w, intptr_t l) { (void)h; (void)tin; (void)w; (void)l; return 0; }
XUAT HWND SetWindowsHookEx(int loai, void *ham, void *mod, int luong) { (void)loai; (void)ham; (void)mod; (void)luong; return (HWND)1; }
XUAT int UnhookWindowsHookEx(HWND h) { (void)h; return 1; }
XUAT intptr_t CallNextHookEx(HWND h, int ma, intptr_t w, intptr_t l) { (void)h; (void)ma; (void)w; (void)l; return 0; }
XUAT HWND WindowFromPoint(POINT p) { (void)p; return 0; }
XUAT int GetWindowThreadProcessId(HWND h, int *pid) { (void)h; if (pid) *pid = 0; return 0; }

/* kernel32 */
XUAT void *GetModuleHandle(const uint16_t *ten) { (void)ten; return (void *)1; }
BIET_DANH(GetModuleHandleW, GetModuleHandle)
XUAT void *OpenProcess(int quyen, int ke, int pid) { (void)quyen; (void)ke; return (void *)(intptr_t)pid; }
XUAT int CloseHandle(void *h) { (void)h; return 1; }
XUAT int QueryFullProcessImageName(void *h, int co, uint16_t *ra, int *co_dai) { (void)h; (void)co; (void)ra; (void)co_dai; return 0; }
BIET_DANH(QueryFullProcessImageNameW, QueryFullProcessImageName)

/* ntdll: SystemHandleInformation với 0 mục */
XUAT int NtQuerySystemInformation(int lop, void *buf, int dai, int *ra)
{
    (void)lop;
    if (ra) *ra = (int)(2 * sizeof(void *));
    if (dai < (int)(2 * sizeof(void *))) return (int)0xC0000004;
    memset(buf, 0, 2 * sizeof(void *));
    return 0;
}
