/* Stand-in for Windows' gdi32.dll, which is not on Linux: its one function that RgnCreator
 * calls, GetRegionData. Under Mono, Region.GetHrgn hands a libgdiplus region as the HRGN, so
 * the rectangles come from libgdiplus itself; this file only lays them out as RGNDATA. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t X, Y, Width, Height; } GpRect;

int GdipCreateMatrix(void **matrix);
int GdipDeleteMatrix(void *matrix);
int GdipGetRegionScansCount(void *region, uint32_t *count, void *matrix);
int GdipGetRegionScansI(void *region, GpRect *rects, int32_t *count, void *matrix);

/* RGNDATA: a 32-byte header (dwSize, iType, nCount, nRgnSize, rcBound) and then nCount RECTs,
 * each left, top, right and bottom, with right and bottom exclusive. A null buffer asks for
 * the size; a buffer smaller than that gets 0. */
uint32_t GetRegionData(void *hrgn, uint32_t nCount, uint8_t *lpRgnData)
{
    void *matrix;
    uint32_t count = 0;
    uint32_t result = 0;

    if (GdipCreateMatrix(&matrix) != 0)
    {
        return 0;
    }
    if (GdipGetRegionScansCount(hrgn, &count, matrix) == 0)
    {
        uint32_t size = 32 + 16 * count;
        int32_t got = (int32_t)count;
        GpRect *rects = lpRgnData != NULL && nCount >= size ? malloc(sizeof(GpRect) * count + 1) : NULL;

        if (lpRgnData == NULL)
        {
            result = size;
        }
        else if (rects != NULL && GdipGetRegionScansI(hrgn, rects, &got, matrix) == 0)
        {
            int32_t header[8] = { 32, 1, got, 16 * got, 0, 0, 0, 0 };

            for (int32_t i = 0; i < got; ++i)
            {
                int32_t rect[4] = { rects[i].X, rects[i].Y,
                    rects[i].X + rects[i].Width, rects[i].Y + rects[i].Height };

                if (i == 0 || rect[0] < header[4]) header[4] = rect[0];
                if (i == 0 || rect[1] < header[5]) header[5] = rect[1];
                if (i == 0 || rect[2] > header[6]) header[6] = rect[2];
                if (i == 0 || rect[3] > header[7]) header[7] = rect[3];
                memcpy(lpRgnData + 32 + 16 * i, rect, sizeof rect);
            }
            memcpy(lpRgnData, header, sizeof header);
            result = nCount;
        }
        free(rects);
    }
    GdipDeleteMatrix(matrix);
    return result;
}
