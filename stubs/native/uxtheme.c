/* Stand-in for SetWindowTheme of uxtheme.dll. The band asks for Explorer's visual style on its
 * list views and grids; Linux has no Windows visual styles and Mono draws these controls itself,
 * so the request is accepted (S_OK) and changes nothing. */
#include <stdint.h>

int SetWindowTheme(void *handle, const uint16_t *appName, const uint16_t *subIdList)
{
    (void)handle;
    (void)appName;
    (void)subIdList;
    return 0;
}
