/* Stand-in for the native inspection backend, common_backend_c_api, which drives the stations
   (camera, data-matrix reader, defect detector) and is not part of this project. A trigger
   reads the station's result from station<N>.txt in the folder named by SM_BACKEND_DATA (the
   current folder when unset) and hands it to the registered callback. */
#include <inttypes.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int x, y, width, height;
    uint64_t defect_id;
} DefectDetail;

typedef struct
{
    unsigned char *data;
    int width, height, layout, count;
    DefectDetail *details;
} DefectItem;

typedef struct
{
    int station_id;
    char *data_matrix;
    int count;
    DefectItem *items;
} DefectInfo;

typedef void (*CallBack)(DefectInfo defect_info);

static int created = 0;
static int up = 0;
static CallBack callback = NULL;

int sm_backend_create(void)
{
    created = 1;
    return 0;
}

int sm_backend_bringup(void)
{
    up = created;
    return up ? 0 : 1;
}

int sm_backend_shutdown(void)
{
    up = 0;
    return 0;
}

int sm_backend_destroy(void)
{
    created = up = 0;
    callback = NULL;
    return 0;
}

int sm_backend_registercallback(CallBack cb)
{
    callback = cb;
    return 0;
}

static FILE *open_data(const char *name, const char *mode)
{
    const char *folder = getenv("SM_BACKEND_DATA");
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", folder != NULL ? folder : ".", name);
    return fopen(path, mode);
}

/* Reads a binary PPM (P6, maxval 255) into packed 3-channel rows in BGR order. */
static int read_ppm(const char *name, DefectItem *item)
{
    FILE *file = open_data(name, "rb");
    int maxval = 0, ok = 0;
    if (file != NULL && fscanf(file, "P6 %d %d %d", &item->width, &item->height, &maxval) == 3
        && maxval == 255 && fgetc(file) != EOF)
    {
        size_t size = (size_t)item->width * item->height * 3;
        item->data = malloc(size);
        ok = fread(item->data, 1, size, file) == size;
        for (size_t i = 0; ok && i < size; i += 3)
        {
            unsigned char red = item->data[i];
            item->data[i] = item->data[i + 2];
            item->data[i + 2] = red;
        }
    }
    if (file != NULL)
    {
        fclose(file);
    }
    return ok;
}

int sm_backend_trigger(int station_id)
{
    if (!up || callback == NULL)
    {
        return 1;
    }
    char name[64], data_matrix[256];
    snprintf(name, sizeof name, "station%d.txt", station_id);
    FILE *file = open_data(name, "r");
    if (file == NULL)
    {
        return 1;
    }
    DefectInfo info = { station_id, data_matrix, 0, NULL };
    int ok = fscanf(file, "%255s %d", data_matrix, &info.count) == 2 && info.count >= 0;
    if (ok)
    {
        info.items = calloc(info.count, sizeof(DefectItem));
    }
    for (int i = 0; ok && i < info.count; i++)
    {
        DefectItem *item = &info.items[i];
        ok = fscanf(file, "%63s %d", name, &item->count) == 2 && item->count >= 0 && read_ppm(name, item);
        if (ok)
        {
            item->details = calloc(item->count, sizeof(DefectDetail));
        }
        for (int j = 0; ok && j < item->count; j++)
        {
            DefectDetail *detail = &item->details[j];
            ok = fscanf(file, "%d %d %d %d %" SCNu64, &detail->x, &detail->y, &detail->width,
                        &detail->height, &detail->defect_id) == 5;
        }
    }
    fclose(file);
    if (ok)
    {
        callback(info);
    }
    for (int i = 0; info.items != NULL && i < info.count; i++)
    {
        free(info.items[i].data);
        free(info.items[i].details);
    }
    free(info.items);
    return ok ? 0 : 1;
}
