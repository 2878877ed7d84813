/*
 * Stand-in for LBWind.dll, the CUDA D3Q19 lattice-Boltzmann wind solver imported by
 * src/Normero/Features/Wind/Interop/LBWindNative.cs (driven by WindSimulationHandler).
 *
 * A CFD kernel would outgrow its callers, so this is a plain wind field computed from the inputs,
 * exporting the functions of LBWindNative that the code calls:
 *  - The domain is nx * ny * nz cells of size dx, cell (i, j, k) standing at
 *    origin + (i, j, k) * dx, index i + nx * (j + ny * k); slices are nx * ny, index i + nx * j.
 *    Streamlines take and return voxel coordinates; particles are in world coordinates.
 *  - Mean wind: the inflow profile, a log law u(h) = U ln(h / z0) / ln(zRef / z0) for the height h
 *    above the domain floor (zero at or below z0), blowing from the meteorological direction
 *    (degrees clockwise from north = +y, the direction the wind comes from). It is zero in solid
 *    cells (LBW_MAT_WALL and LBW_MAT_EXTERIOR); fluid cells that share a face with a solid cell keep
 *    (1 - q) of it, q being the ground roughness (0 = free slip, 1 = no slip).
 *  - Turbulence: the profile's intensity I(h) = 1 / ln(h / z0) (at most 0.5). The field at time step
 *    t is the mean wind plus fluctuations of that intensity (streamwise, 0.75 of it across, 0.5 of
 *    it vertical), drawn from a hash of cell and step, so the statistics accumulated over the steps
 *    (mean, max, min, TI, probes) are measured from the field itself.
 *  - Comfort classes are the speed buckets WindSimulationHandler uses (1.8, 2.5, 4, 6, 8 m/s ->
 *    0..5, -1 in solids) applied to the speed exceeded 5 % of the time (mean + 1.645 sigma, Lawson);
 *    NEN 8100 gives the probability that the speed exceeds the threshold.
 *  - Pressure is the Bernoulli difference to the inflow at the same height, rho = 1.225 kg/m3;
 *    density in lattice units scales speeds so the inflow is 0.057 (the handler's lattice speed).
 *  - The stand-in has no GPU backend: LBW_IsGpuAvailable is 0 and LBW_SetBackend(1) fails, so the
 *    handler runs on the CPU path. The memory estimate is that of a D3Q19 float lattice (two copies
 *    of 19 distributions, density, velocity and a material byte per cell).
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

enum { LBW_OK = 0, LBW_ERR_NOT_INIT = -1, LBW_ERR_INVALID_PARAM = -2, LBW_ERR_CUDA = -3, LBW_ERR_OUT_OF_MEMORY = -4, LBW_ERR_NO_DOMAIN = -5 };
enum { MAT_EXTERIOR = 0, MAT_FLUID = 1, MAT_WALL = 2, MAT_INLET = 3, MAT_OUTLET = 4, MAT_SYMMETRY = 5 };

#define PI_D 3.14159265358979
#define RHO_AIR 1.225f
#define LATTICE_U 0.057f
#define MAX_CELLS 400000000LL
#define STAT_SAMPLES 32
#define NUM_CLASSES 6
#define TRAIL_MAX 16

/* One lock around every export: the handler reads slices from other threads while a run steps. */
static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static void unlock_guard(int *unused) { (void)unused; pthread_mutex_unlock(&g_lock); }
#define GUARD pthread_mutex_lock(&g_lock); __attribute__((cleanup(unlock_guard))) int guard_ = 0; (void)guard_

static char g_lastError[512] = "";
static char g_diag[1024] = "";

static int fail(int code, const char *msg) {
    snprintf(g_lastError, sizeof g_lastError, "%s", msg);
    return code;
}

/* ---------------------------------------------------------------- state */

static int g_init;
static int g_nx, g_ny, g_nz;
static float g_dx = 1.f;
static float g_ox, g_oy, g_oz;
static uint8_t *g_mat;
static long long g_t;

static float g_speed = 5.f, g_dirDeg = 270.f;
static float g_z0 = 0.1f, g_zRef = 10.f, g_q = 0.f;
static float g_cs = 0.1f, g_nu = 1.5e-5f;

static float g_lastGlups, g_lastStepMs;

/* last extracted slices, for the convergence delta */
static float *g_curMag, *g_prevMag;
static int g_magZ = -1, g_magCount;
static float g_lastDelta = -1.f;

/* slice statistics (slice of the last extraction) */
static int g_statZ = -1;
static long g_statN, g_compN;
static double *g_sSum, *g_sSq;
static float *g_sMax, *g_sMin;
static double *g_cSum, *g_cSq; /* 6 per cell: sum x,y,z and squares */

/* weighted comfort */
static double *g_hist; /* NUM_CLASSES per slice cell */
static uint8_t *g_histSolid;
static int *g_finalComfort;

/* stored direction results */
typedef struct { int index; float *vx, *vy, *vz, *mag; } DirResult;
static DirResult *g_dirs;
static int g_dirCount;

/* probes */
static int *g_px, *g_py, *g_pz;
static int g_probeCount, g_probeHist;
static float *g_probeData; /* probe-major: [p][sample][3] */
static long *g_probeSamples;

/* particles */
typedef struct { float x, y, z; int age; int trailLen; float tx[TRAIL_MAX], ty[TRAIL_MAX], tz[TRAIL_MAX]; } Particle;
static Particle *g_parts;
static int g_partCount, g_partMaxAge;
static uint32_t g_rng = 12345u;

static int g_mbEnabled, g_bx = 1, g_by = 1, g_bz = 1;

static long long cells(void) { return (long long)g_nx * g_ny * g_nz; }
static long slice_size(void) { return (long)g_nx * g_ny; }
static int has_domain(void) { return g_mat != NULL; }
static size_t idx(int i, int j, int k) { return (size_t)i + (size_t)g_nx * ((size_t)j + (size_t)g_ny * k); }
static int is_solid_mat(int m) { return m == MAT_WALL || m == MAT_EXTERIOR; }
static int solid(int i, int j, int k) { return is_solid_mat(g_mat[idx(i, j, k)]); }
static int inside(int i, int j, int k) { return i >= 0 && j >= 0 && k >= 0 && i < g_nx && j < g_ny && k < g_nz; }

/* ---------------------------------------------------------------- the wind field */

static void wind_dir(float *wx, float *wy) {
    double th = g_dirDeg * PI_D / 180.0;
    *wx = (float)-sin(th);
    *wy = (float)-cos(th);
}

static float profile_speed(int k) {
    float h = k * g_dx;
    if (h <= g_z0 || g_zRef <= g_z0) return 0.f;
    return g_speed * logf(h / g_z0) / logf(g_zRef / g_z0);
}

static float profile_ti(int k) {
    float h = k * g_dx;
    if (h <= g_z0) return 0.f;
    float ti = 1.f / logf(h / g_z0);
    return ti > 0.5f ? 0.5f : ti;
}

static void mean_velocity(int i, int j, int k, float *ux, float *uy, float *uz) {
    *ux = *uy = *uz = 0.f;
    if (solid(i, j, k)) return;
    float u = profile_speed(k);
    static const int nb[6][3] = {{1, 0, 0}, {-1, 0, 0}, {0, 1, 0}, {0, -1, 0}, {0, 0, 1}, {0, 0, -1}};
    for (int n = 0; n < 6; n++) {
        int a = i + nb[n][0], b = j + nb[n][1], c = k + nb[n][2];
        if (inside(a, b, c) && solid(a, b, c)) { u *= (1.f - g_q); break; }
    }
    float wx, wy;
    wind_dir(&wx, &wy);
    *ux = u * wx;
    *uy = u * wy;
}

static uint32_t hash32(uint32_t x) {
    x ^= x >> 16; x *= 0x7feb352dU; x ^= x >> 15; x *= 0x846ca68bU; x ^= x >> 16;
    return x;
}

/* Uniform noise of unit variance for (cell, step, component). */
static float noise(size_t cell, long long t, int comp) {
    uint32_t h = hash32((uint32_t)cell * 0x9E3779B1U ^ hash32((uint32_t)t * 0x85EBCA6BU + (uint32_t)comp * 0xC2B2AE35U));
    return ((h >> 8) * (1.f / 16777216.f) * 2.f - 1.f) * 1.7320508f;
}

static void velocity_at_step(int i, int j, int k, long long t, float *ux, float *uy, float *uz) {
    mean_velocity(i, j, k, ux, uy, uz);
    float u = sqrtf(*ux * *ux + *uy * *uy);
    if (u <= 0.f) return;
    float ti = profile_ti(k) * u;
    size_t c = idx(i, j, k);
    float ex = *ux / u, ey = *uy / u;
    float a = ti * noise(c, t, 0), b = 0.75f * ti * noise(c, t, 1);
    *ux += a * ex - b * ey;
    *uy += a * ey + b * ex;
    *uz += 0.5f * ti * noise(c, t, 2);
}

static void extract_slice(int z, long long t, float *vx, float *vy, float *vz, float *mag) {
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            float ux, uy, uz;
            velocity_at_step(i, j, z, t, &ux, &uy, &uz);
            long s = i + (long)g_nx * j;
            if (vx) vx[s] = ux;
            if (vy) vy[s] = uy;
            if (vz) vz[s] = uz;
            if (mag) mag[s] = sqrtf(ux * ux + uy * uy + uz * uz);
        }
}

/* Trilinear mean velocity at voxel coordinates; 0 outside or in solid corners. */
static void interp_mean(float x, float y, float z, float *ux, float *uy, float *uz) {
    *ux = *uy = *uz = 0.f;
    if (x < 0.f || y < 0.f || z < 0.f || x > g_nx - 1 || y > g_ny - 1 || z > g_nz - 1) return;
    int i0 = (int)x, j0 = (int)y, k0 = (int)z;
    float fx = x - i0, fy = y - j0, fz = z - k0;
    for (int c = 0; c < 8; c++) {
        int i = i0 + (c & 1), j = j0 + ((c >> 1) & 1), k = k0 + ((c >> 2) & 1);
        if (i >= g_nx) i = g_nx - 1;
        if (j >= g_ny) j = g_ny - 1;
        if (k >= g_nz) k = g_nz - 1;
        float w = ((c & 1) ? fx : 1.f - fx) * (((c >> 1) & 1) ? fy : 1.f - fy) * (((c >> 2) & 1) ? fz : 1.f - fz);
        float a, b, d;
        mean_velocity(i, j, k, &a, &b, &d);
        *ux += w * a; *uy += w * b; *uz += w * d;
    }
}

static int solid_at(float x, float y, float z) {
    int i = (int)lrintf(x), j = (int)lrintf(y), k = (int)lrintf(z);
    return !inside(i, j, k) || solid(i, j, k);
}

/* ---------------------------------------------------------------- statistics at a slice */

static void free_stats(void) {
    free(g_sSum); free(g_sSq); free(g_sMax); free(g_sMin); free(g_cSum); free(g_cSq);
    g_sSum = g_sSq = NULL; g_sMax = g_sMin = NULL; g_cSum = g_cSq = NULL;
    g_statN = g_compN = 0;
    g_statZ = -1;
}

static int ensure_stats(int z) {
    long n = slice_size();
    if (g_statZ == z && g_sSum) return LBW_OK;
    free_stats();
    g_sSum = calloc((size_t)n, sizeof(double)); g_sSq = calloc((size_t)n, sizeof(double));
    g_sMax = calloc((size_t)n, sizeof(float)); g_sMin = calloc((size_t)n, sizeof(float));
    g_cSum = calloc((size_t)n * 3, sizeof(double)); g_cSq = calloc((size_t)n * 3, sizeof(double));
    if (!g_sSum || !g_sSq || !g_sMax || !g_sMin || !g_cSum || !g_cSq) { free_stats(); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory for slice statistics"); }
    g_statZ = z;
    return LBW_OK;
}

/* Mean, sigma, max and min of the speed per slice cell at z: the accumulated statistics when that
   slice has been accumulated, else STAT_SAMPLES steps of the field from the current step. */
static void slice_stats(int z, float *mean, float *sigma, float *mx, float *mn) {
    long n = slice_size();
    if (g_statZ == z && g_statN > 0) {
        for (long s = 0; s < n; s++) {
            double m = g_sSum[s] / g_statN, var = g_sSq[s] / g_statN - m * m;
            if (mean) mean[s] = (float)m;
            if (sigma) sigma[s] = (float)sqrt(var > 0 ? var : 0);
            if (mx) mx[s] = g_sMax[s];
            if (mn) mn[s] = g_sMin[s];
        }
        return;
    }
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            double sum = 0, sq = 0;
            float hi = 0.f, lo = INFINITY;
            for (int t = 0; t < STAT_SAMPLES; t++) {
                float ux, uy, uz;
                velocity_at_step(i, j, z, g_t + t, &ux, &uy, &uz);
                float m = sqrtf(ux * ux + uy * uy + uz * uz);
                sum += m; sq += (double)m * m;
                if (m > hi) hi = m;
                if (m < lo) lo = m;
            }
            long s = i + (long)g_nx * j;
            double m = sum / STAT_SAMPLES, var = sq / STAT_SAMPLES - m * m;
            if (mean) mean[s] = (float)m;
            if (sigma) sigma[s] = (float)sqrt(var > 0 ? var : 0);
            if (mx) mx[s] = hi;
            if (mn) mn[s] = lo;
        }
}

static int speed_class(float v) {
    if (v < 1.8f) return 0;
    if (v < 2.5f) return 1;
    if (v < 4.0f) return 2;
    if (v < 6.0f) return 3;
    if (v < 8.0f) return 4;
    return 5;
}

static int lawson_classes(int z, int *out) {
    long n = slice_size();
    float *mean = malloc(sizeof(float) * (size_t)n), *sig = malloc(sizeof(float) * (size_t)n);
    if (!mean || !sig) { free(mean); free(sig); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
    slice_stats(z, mean, sig, NULL, NULL);
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            long s = i + (long)g_nx * j;
            out[s] = solid(i, j, z) ? -1 : speed_class(mean[s] + 1.645f * sig[s]);
        }
    free(mean); free(sig);
    return LBW_OK;
}

/* ---------------------------------------------------------------- teardown */

static void free_dirs(void) {
    for (int d = 0; d < g_dirCount; d++) { free(g_dirs[d].vx); free(g_dirs[d].vy); free(g_dirs[d].vz); free(g_dirs[d].mag); }
    free(g_dirs); g_dirs = NULL; g_dirCount = 0;
}
static void free_probes(void) {
    free(g_px); free(g_py); free(g_pz); free(g_probeData); free(g_probeSamples);
    g_px = g_py = g_pz = NULL; g_probeData = NULL; g_probeSamples = NULL; g_probeCount = 0;
}
static void free_particles(void) { free(g_parts); g_parts = NULL; g_partCount = 0; }
static void free_comfort(void) {
    free(g_hist); free(g_histSolid); free(g_finalComfort);
    g_hist = NULL; g_histSolid = NULL; g_finalComfort = NULL;
}
static void reset_run(void) {
    g_t = 0;
    free_stats();
    free(g_curMag); free(g_prevMag); g_curMag = g_prevMag = NULL;
    g_magZ = -1; g_magCount = 0; g_lastDelta = -1.f;
}
static void destroy_domain(void) {
    reset_run();
    free_dirs(); free_probes(); free_particles(); free_comfort();
    free(g_mat); g_mat = NULL;
    g_nx = g_ny = g_nz = 0;
    g_mbEnabled = 0; g_bx = g_by = g_bz = 1;
}

static int create_domain(int nx, int ny, int nz, float dx) {
    if (nx <= 0 || ny <= 0 || nz <= 0 || !(dx > 0.f)) return fail(LBW_ERR_INVALID_PARAM, "domain dimensions and cell size must be positive");
    if ((long long)nx * ny * nz > MAX_CELLS) return fail(LBW_ERR_OUT_OF_MEMORY, "domain too large");
    uint8_t *m = malloc((size_t)nx * ny * nz);
    if (!m) return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory for the domain");
    destroy_domain();
    memset(m, MAT_FLUID, (size_t)nx * ny * nz);
    g_mat = m;
    g_nx = nx; g_ny = ny; g_nz = nz; g_dx = dx;
    g_ox = g_oy = g_oz = 0.f;
    return LBW_OK;
}

/* ---------------------------------------------------------------- voxelisation */

typedef struct { long col; float z; } Crossing;
static int cmp_crossing(const void *a, const void *b) {
    const Crossing *p = a, *q = b;
    if (p->col != q->col) return p->col < q->col ? -1 : 1;
    return (p->z > q->z) - (p->z < q->z);
}

/* Marks cells inside the closed triangle soup as walls: vertical lines through each column, filled
   between pairs of crossings (an odd count fills from below, as under a terrain surface). */
static int voxelize(const float *v, int nTris) {
    size_t cap = 1024, n = 0;
    Crossing *cr = malloc(sizeof(Crossing) * cap);
    if (!cr) return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory");
    for (int t = 0; t < nTris; t++) {
        const float *a = v + 9 * (size_t)t, *b = a + 3, *c = a + 6;
        double x0 = a[0], y0 = a[1], x1 = b[0], y1 = b[1], x2 = c[0], y2 = c[1];
        double det = (y1 - y2) * (x0 - x2) + (x2 - x1) * (y0 - y2);
        if (fabs(det) < 1e-12) continue; /* vertical in plan: no crossing */
        double minx = fmin(x0, fmin(x1, x2)), maxx = fmax(x0, fmax(x1, x2));
        double miny = fmin(y0, fmin(y1, y2)), maxy = fmax(y0, fmax(y1, y2));
        int i0 = (int)floor((minx - g_ox) / g_dx), i1 = (int)ceil((maxx - g_ox) / g_dx);
        int j0 = (int)floor((miny - g_oy) / g_dx), j1 = (int)ceil((maxy - g_oy) / g_dx);
        if (i0 < 0) i0 = 0;
        if (j0 < 0) j0 = 0;
        if (i1 > g_nx - 1) i1 = g_nx - 1;
        if (j1 > g_ny - 1) j1 = g_ny - 1;
        for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++) {
                /* sample slightly off the grid line so edges shared by two triangles count once */
                double px = g_ox + (i + 1.3e-3) * g_dx, py = g_oy + (j + 2.7e-3) * g_dx;
                double l0 = ((y1 - y2) * (px - x2) + (x2 - x1) * (py - y2)) / det;
                double l1 = ((y2 - y0) * (px - x2) + (x0 - x2) * (py - y2)) / det;
                double l2 = 1.0 - l0 - l1;
                if (l0 < 0 || l1 < 0 || l2 < 0) continue;
                if (n == cap) {
                    Crossing *nc = realloc(cr, sizeof(Crossing) * cap * 2);
                    if (!nc) { free(cr); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
                    cr = nc; cap *= 2;
                }
                cr[n].col = i + (long)g_nx * j;
                cr[n].z = (float)(l0 * a[2] + l1 * b[2] + l2 * c[2]);
                n++;
            }
    }
    qsort(cr, n, sizeof(Crossing), cmp_crossing);
    memset(g_mat, MAT_FLUID, (size_t)cells());
    for (size_t s = 0; s < n;) {
        size_t e = s;
        while (e < n && cr[e].col == cr[s].col) e++;
        int i = (int)(cr[s].col % g_nx), j = (int)(cr[s].col / g_nx);
        size_t p = s;
        float lo = (e - s) % 2 == 1 ? -INFINITY : cr[p++].z;
        while (p < e) {
            float hi = cr[p++].z;
            for (int k = 0; k < g_nz; k++) {
                float z = g_oz + k * g_dx;
                if (z >= lo && z <= hi) g_mat[idx(i, j, k)] = MAT_WALL;
            }
            if (p >= e) break;
            lo = cr[p++].z;
        }
        s = e;
    }
    free(cr);
    return LBW_OK;
}

/* ---------------------------------------------------------------- lifecycle */

EXPORT int LBW_Init(int deviceId) {
    GUARD;
    if (deviceId < 0) return fail(LBW_ERR_INVALID_PARAM, "device id must not be negative");
    g_init = 1;
    g_lastError[0] = 0;
    return LBW_OK;
}

EXPORT void LBW_Shutdown(void) {
    GUARD;
    destroy_domain();
    g_init = 0;
}

EXPORT int LBW_IsReady(void) {
    GUARD;
    return g_init && has_domain() ? 1 : 0;
}

#define NEED_INIT if (!g_init) return fail(LBW_ERR_NOT_INIT, "LBW_Init has not been called")
#define NEED_DOMAIN NEED_INIT; if (!has_domain()) return fail(LBW_ERR_NO_DOMAIN, "no domain: create one first")

/* ---------------------------------------------------------------- domain */

EXPORT int LBW_CreateDomain(int nx, int ny, int nz, float physDx) {
    GUARD;
    NEED_INIT;
    return create_domain(nx, ny, nz, physDx);
}

EXPORT int LBW_SetMaterials(const int *materials, int count) {
    GUARD;
    NEED_DOMAIN;
    if (!materials || count != cells()) return fail(LBW_ERR_INVALID_PARAM, "material count must equal nx*ny*nz");
    for (int c = 0; c < count; c++)
        if (materials[c] < MAT_EXTERIOR || materials[c] > MAT_SYMMETRY) return fail(LBW_ERR_INVALID_PARAM, "unknown material code");
    for (int c = 0; c < count; c++) g_mat[c] = (uint8_t)materials[c];
    return LBW_OK;
}

EXPORT void LBW_DestroyDomain(void) {
    GUARD;
    destroy_domain();
}

/* ---------------------------------------------------------------- conditions */

EXPORT int LBW_SetWindConditions(float speedMps, float directionDeg) {
    GUARD;
    NEED_INIT;
    if (!(speedMps >= 0.f) || !isfinite(directionDeg)) return fail(LBW_ERR_INVALID_PARAM, "wind speed must be >= 0 and the direction finite");
    g_speed = speedMps;
    g_dirDeg = fmodf(directionDeg, 360.f);
    return LBW_OK;
}

EXPORT int LBW_RescaleVelocity(float newSpeedMps) {
    GUARD;
    NEED_DOMAIN;
    if (!(newSpeedMps >= 0.f)) return fail(LBW_ERR_INVALID_PARAM, "speed must be >= 0");
    g_speed = newSpeedMps;
    return LBW_OK;
}

EXPORT int LBW_SetSmagorinskyConstant(float cs) {
    GUARD;
    NEED_INIT;
    if (!(cs > 0.f)) return fail(LBW_ERR_INVALID_PARAM, "Smagorinsky constant must be > 0");
    g_cs = cs;
    return LBW_OK;
}

EXPORT int LBW_SetFluidProperties(float kinematicViscosity) {
    GUARD;
    NEED_INIT;
    if (!(kinematicViscosity > 0.f)) return fail(LBW_ERR_INVALID_PARAM, "viscosity must be > 0");
    g_nu = kinematicViscosity;
    return LBW_OK;
}

EXPORT int LBW_SetWindProfile(float z0, float zRef) {
    GUARD;
    NEED_INIT;
    if (!(z0 > 0.f) || !(zRef > z0)) return fail(LBW_ERR_INVALID_PARAM, "profile needs 0 < z0 < zRef");
    g_z0 = z0;
    g_zRef = zRef;
    return LBW_OK;
}

EXPORT int LBW_SetGroundRoughness(float q) {
    GUARD;
    NEED_INIT;
    if (!(q >= 0.f && q <= 1.f)) return fail(LBW_ERR_INVALID_PARAM, "roughness q must lie in [0, 1]");
    g_q = q;
    return LBW_OK;
}

/* ---------------------------------------------------------------- simulation */

EXPORT int LBW_InitializeEquilibrium(void) {
    GUARD;
    NEED_DOMAIN;
    reset_run();
    return LBW_OK;
}

EXPORT int LBW_GetTimestep(void) {
    GUARD;
    return (int)g_t;
}

/* ---------------------------------------------------------------- extraction */

static int check_slice(int z, int bufferSize) {
    if (z < 0 || z >= g_nz) return fail(LBW_ERR_INVALID_PARAM, "z index outside the domain");
    if (bufferSize < slice_size()) return fail(LBW_ERR_INVALID_PARAM, "buffer smaller than nx*ny");
    return LBW_OK;
}

EXPORT int LBW_GetVelocitySliceFast(int zIndex, float *outVx, float *outVy, float *outVz, float *outMag, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    int rc = check_slice(zIndex, bufferSize);
    if (rc) return rc;
    extract_slice(zIndex, g_t, outVx, outVy, outVz, outMag);
    return LBW_OK;
}

EXPORT int LBW_GetPressureSlice(int zIndex, float *outPressure, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    int rc = check_slice(zIndex, bufferSize);
    if (rc) return rc;
    if (!outPressure) return fail(LBW_ERR_INVALID_PARAM, "null buffer");
    float uin = profile_speed(zIndex);
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            float ux, uy, uz;
            mean_velocity(i, j, zIndex, &ux, &uy, &uz);
            outPressure[i + (long)g_nx * j] = solid(i, j, zIndex) ? 0.f : 0.5f * RHO_AIR * (uin * uin - (ux * ux + uy * uy + uz * uz));
        }
    return LBW_OK;
}

EXPORT int LBW_StepAndExtract(int numSteps, int zIndex, float *outVx, float *outVy, float *outVz, float *outMag, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    if (numSteps < 0) return fail(LBW_ERR_INVALID_PARAM, "numSteps must be >= 0");
    int rc = check_slice(zIndex, bufferSize);
    if (rc) return rc;
    long n = slice_size();
    if (!g_curMag) {
        g_curMag = malloc(sizeof(float) * (size_t)n);
        g_prevMag = malloc(sizeof(float) * (size_t)n);
        if (!g_curMag || !g_prevMag) { free(g_curMag); free(g_prevMag); g_curMag = g_prevMag = NULL; return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
    }
    struct timespec t0, t1;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    g_t += numSteps;
    float *tmp = g_prevMag; g_prevMag = g_curMag; g_curMag = tmp;
    extract_slice(zIndex, g_t, outVx, outVy, outVz, g_curMag);
    if (outMag) memcpy(outMag, g_curMag, sizeof(float) * (size_t)n);
    if (g_magZ != zIndex) { g_magZ = zIndex; g_magCount = 0; }
    g_magCount++;
    if (g_magCount >= 2) {
        float d = 0.f;
        for (long s = 0; s < n; s++) { float e = fabsf(g_curMag[s] - g_prevMag[s]); if (e > d) d = e; }
        g_lastDelta = d;
    }
    clock_gettime(CLOCK_MONOTONIC, &t1);
    double sec = (t1.tv_sec - t0.tv_sec) + (t1.tv_nsec - t0.tv_nsec) * 1e-9;
    if (sec < 1e-9) sec = 1e-9;
    g_lastStepMs = (float)(sec * 1000.0 / (numSteps > 0 ? numSteps : 1));
    g_lastGlups = (float)(n / sec / 1e9); /* the stand-in updates the extracted slice */
    return LBW_OK;
}

/* ---------------------------------------------------------------- accessors */

EXPORT int LBW_GetDomainNx(void) { GUARD; return g_nx; }
EXPORT int LBW_GetDomainNy(void) { GUARD; return g_ny; }
EXPORT int LBW_GetDomainNz(void) { GUARD; return g_nz; }
EXPORT float LBW_GetPhysDx(void) { GUARD; return has_domain() ? g_dx : 0.f; }

EXPORT float LBW_EstimateMemoryMB(int nx, int ny, int nz) {
    if (nx <= 0 || ny <= 0 || nz <= 0) return 0.f;
    double bytesPerCell = 19.0 * 2.0 * 4.0 + 4.0 * 4.0 + 1.0;
    return (float)((double)nx * ny * nz * bytesPerCell / (1024.0 * 1024.0));
}

EXPORT int LBW_GetPerformanceMetrics(float *outGLUPs, float *outStepTimeMs) {
    GUARD;
    if (outGLUPs) *outGLUPs = g_lastGlups;
    if (outStepTimeMs) *outStepTimeMs = g_lastStepMs;
    return LBW_OK;
}

EXPORT const char *LBW_GetLastError(void) { GUARD; return g_lastError; }

EXPORT const char *LBW_GetDiagnostics(void) {
    GUARD;
    long long fluid = 0;
    for (long long c = 0; has_domain() && c < cells(); c++) fluid += !is_solid_mat(g_mat[c]);
    snprintf(g_diag, sizeof g_diag,
             "LBWind CPU stand-in: backend=CPU domain=%dx%dx%d dx=%.3fm origin=(%.2f,%.2f,%.2f) fluid=%lld solid=%lld "
             "inflow=%.2fm/s from %.1fdeg z0=%.3fm zRef=%.1fm q=%.2f Cs=%.3f nu=%.2e t=%lld",
             g_nx, g_ny, g_nz, g_dx, g_ox, g_oy, g_oz, fluid, has_domain() ? cells() - fluid : 0LL, g_speed, g_dirDeg,
             g_z0, g_zRef, g_q, g_cs, g_nu, g_t);
    return g_diag;
}

/* ---------------------------------------------------------------- convergence and checks */

EXPORT float LBW_ConvergenceMaxDeltaGPU(void) { GUARD; return g_lastDelta; }

EXPORT float LBW_GetMeanVelocityAtZ(int zIndex) {
    GUARD;
    if (!has_domain() || zIndex < 0 || zIndex >= g_nz) { fail(LBW_ERR_INVALID_PARAM, "z index outside the domain"); return 0.f; }
    double sum = 0;
    long n = 0;
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            if (solid(i, j, zIndex)) continue;
            float a, b, c;
            velocity_at_step(i, j, zIndex, g_t, &a, &b, &c);
            sum += sqrtf(a * a + b * b + c * c);
            n++;
        }
    return n > 0 ? (float)(sum / n) : 0.f;
}

EXPORT float LBW_GetMaxVelocity(void) {
    GUARD;
    float mx = 0.f;
    for (int k = 0; has_domain() && k < g_nz; k++)
        for (int j = 0; j < g_ny; j++)
            for (int i = 0; i < g_nx; i++) {
                float a, b, c;
                velocity_at_step(i, j, k, g_t, &a, &b, &c);
                float m = sqrtf(a * a + b * b + c * c);
                if (m > mx) mx = m;
            }
    return mx;
}

EXPORT int LBW_GetDensityStats(float *outRhoMin, float *outRhoMax) {
    GUARD;
    NEED_DOMAIN;
    float lo = INFINITY, hi = -INFINITY, s = g_speed > 0.f ? LATTICE_U / g_speed : 0.f;
    for (int k = 0; k < g_nz; k++) {
        float uin = profile_speed(k) * s;
        for (int j = 0; j < g_ny; j++)
            for (int i = 0; i < g_nx; i++) {
                if (solid(i, j, k)) continue;
                float a, b, c;
                mean_velocity(i, j, k, &a, &b, &c);
                float u2 = (a * a + b * b + c * c) * s * s;
                float rho = 1.f + 1.5f * (uin * uin - u2);
                if (rho < lo) lo = rho;
                if (rho > hi) hi = rho;
            }
    }
    if (lo > hi) lo = hi = 1.f;
    if (outRhoMin) *outRhoMin = lo;
    if (outRhoMax) *outRhoMax = hi;
    return LBW_OK;
}

/* Outflow over inflow through the open faces (four sides and the top). */
EXPORT int LBW_GetMassFluxBalance(float *outBalance) {
    GUARD;
    NEED_DOMAIN;
    double in = 0, out = 0;
    for (int k = 0; k < g_nz; k++)
        for (int j = 0; j < g_ny; j++)
            for (int i = 0; i < g_nx; i++) {
                if (!(i == 0 || j == 0 || i == g_nx - 1 || j == g_ny - 1 || k == g_nz - 1)) continue;
                float a, b, c;
                mean_velocity(i, j, k, &a, &b, &c);
                double f[5] = {i == 0 ? -a : 0, i == g_nx - 1 ? a : 0, j == 0 ? -b : 0, j == g_ny - 1 ? b : 0, k == g_nz - 1 ? c : 0};
                for (int q = 0; q < 5; q++) { if (f[q] > 0) out += f[q]; else in -= f[q]; }
            }
    if (outBalance) *outBalance = in > 0 ? (float)(out / in) : 1.f;
    return LBW_OK;
}

EXPORT int LBW_ValidateField(const float *field, int count) {
    GUARD;
    if (!field || count < 0) return fail(LBW_ERR_INVALID_PARAM, "null field");
    int bad = 0;
    for (int c = 0; c < count; c++) bad += !isfinite(field[c]);
    return bad;
}

/* ---------------------------------------------------------------- backend */

EXPORT int LBW_IsGpuAvailable(void) { return 0; }

EXPORT int LBW_SetBackend(int useGpu) {
    GUARD;
    NEED_INIT;
    if (useGpu) return fail(LBW_ERR_CUDA, "no CUDA device: the CPU stand-in has no GPU backend");
    return LBW_OK;
}

EXPORT int LBW_GetBackend(void) { return 0; }

/* ---------------------------------------------------------------- voxelisation entry points */

EXPORT int LBW_GetDomainOrigin(float *outX, float *outY, float *outZ) {
    GUARD;
    NEED_DOMAIN;
    if (outX) *outX = g_ox;
    if (outY) *outY = g_oy;
    if (outZ) *outZ = g_oz;
    return LBW_OK;
}

/* Domain around the triangles' bounds: per side (and above the top) a margin of
   min(7 H, 80 dx), at least `padding` cells, H the height (at least 10 m); then voxelised. */
EXPORT int LBW_AutoDomainFromMesh(const float *vertices, int numTriangles, float physDx, int padding, float windDirDeg,
                                  int *outNx, int *outNy, int *outNz) {
    GUARD;
    NEED_INIT;
    if (!vertices || numTriangles <= 0) return fail(LBW_ERR_INVALID_PARAM, "no triangles");
    if (!(physDx > 0.f) || padding < 0) return fail(LBW_ERR_INVALID_PARAM, "cell size must be > 0 and padding >= 0");
    float mn[3] = {INFINITY, INFINITY, INFINITY}, mx[3] = {-INFINITY, -INFINITY, -INFINITY};
    for (long c = 0; c < 3L * 3 * numTriangles; c++) {
        float v = vertices[c];
        if (!isfinite(v)) return fail(LBW_ERR_INVALID_PARAM, "non-finite vertex");
        if (v < mn[c % 3]) mn[c % 3] = v;
        if (v > mx[c % 3]) mx[c % 3] = v;
    }
    double height = fmax(mx[2] - mn[2], 10.0);
    double margin = fmax(fmin(7.0 * height, 80.0 * physDx), padding * (double)physDx);
    int nx = (int)ceil((mx[0] - mn[0] + 2 * margin) / physDx) + 1;
    int ny = (int)ceil((mx[1] - mn[1] + 2 * margin) / physDx) + 1;
    int nz = (int)ceil((height + margin) / physDx) + 1;
    int rc = create_domain(nx, ny, nz, physDx);
    if (rc) return rc;
    g_ox = (float)(mn[0] - margin);
    g_oy = (float)(mn[1] - margin);
    g_oz = mn[2];
    g_dirDeg = fmodf(windDirDeg, 360.f);
    rc = voxelize(vertices, numTriangles);
    if (rc) { destroy_domain(); return rc; }
    if (outNx) *outNx = nx;
    if (outNy) *outNy = ny;
    if (outNz) *outNz = nz;
    return LBW_OK;
}

/* ---------------------------------------------------------------- multi-block */

EXPORT int LBW_EnableMultiBlock(int blocksX, int blocksY, int blocksZ) {
    GUARD;
    NEED_DOMAIN;
    if (blocksX < 1 || blocksY < 1 || blocksZ < 1 || blocksX > g_nx || blocksY > g_ny || blocksZ > g_nz)
        return fail(LBW_ERR_INVALID_PARAM, "block counts must lie between 1 and the domain size");
    g_mbEnabled = 1;
    g_bx = blocksX; g_by = blocksY; g_bz = blocksZ;
    return LBW_OK;
}

EXPORT int LBW_GetBlockCount(void) { GUARD; return g_mbEnabled ? g_bx * g_by * g_bz : 1; }

/* Memory the stand-in holds now. */
EXPORT float LBW_GetActualMemoryMB(void) {
    GUARD;
    double b = has_domain() ? (double)cells() : 0.0;
    long n = slice_size();
    if (g_curMag) b += 2.0 * sizeof(float) * n;
    if (g_sSum) b += (2.0 * sizeof(double) + 2.0 * sizeof(float) + 6.0 * sizeof(double)) * n;
    if (g_hist) b += (NUM_CLASSES * sizeof(double) + 1.0) * n;
    if (g_finalComfort) b += sizeof(int) * (double)n;
    b += g_dirCount * 4.0 * sizeof(float) * n;
    b += g_probeCount * (3.0 * sizeof(float) * g_probeHist + 3.0 * sizeof(int));
    b += g_partCount * (double)sizeof(Particle);
    return (float)(b / (1024.0 * 1024.0));
}

/* ---------------------------------------------------------------- comfort */

EXPORT int LBW_GetComfortClassification(int pedestrianZ, int *outComfort, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    int rc = check_slice(pedestrianZ, bufferSize);
    if (rc) return rc;
    if (!outComfort) return fail(LBW_ERR_INVALID_PARAM, "null buffer");
    return lawson_classes(pedestrianZ, outComfort);
}

EXPORT int LBW_GetWindStatistics(int zIndex, float *outMean, float *outMax, float *outMin, float *outTurbulenceIntensity, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    int rc = check_slice(zIndex, bufferSize);
    if (rc) return rc;
    long n = slice_size();
    float *mean = malloc(sizeof(float) * (size_t)n), *sig = malloc(sizeof(float) * (size_t)n);
    if (!mean || !sig) { free(mean); free(sig); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
    slice_stats(zIndex, mean, sig, outMax, outMin);
    for (long s = 0; s < n; s++) {
        if (outMean) outMean[s] = mean[s];
        if (outTurbulenceIntensity) outTurbulenceIntensity[s] = mean[s] > 1e-6f ? sig[s] / mean[s] : 0.f;
    }
    free(mean); free(sig);
    return LBW_OK;
}

/* RK2 along the mean wind in voxel coordinates; returns the number of points written. */
EXPORT int LBW_TraceStreamline(float seedX, float seedY, float seedZ, float *outX, float *outY, float *outZ, int maxPoints, float stepSize) {
    GUARD;
    NEED_DOMAIN;
    if (!outX || !outY || !outZ || maxPoints <= 0 || !(stepSize > 0.f)) return fail(LBW_ERR_INVALID_PARAM, "bad streamline buffers or step");
    float x = seedX, y = seedY, z = seedZ;
    int n = 0;
    while (n < maxPoints) {
        if (x < 0.f || y < 0.f || z < 0.f || x > g_nx - 1 || y > g_ny - 1 || z > g_nz - 1 || solid_at(x, y, z)) break;
        outX[n] = x; outY[n] = y; outZ[n] = z;
        n++;
        float a, b, c;
        interp_mean(x, y, z, &a, &b, &c);
        float m = sqrtf(a * a + b * b + c * c);
        if (m < 1e-6f) break;
        float mx = x + 0.5f * stepSize * a / m, my = y + 0.5f * stepSize * b / m, mz = z + 0.5f * stepSize * c / m;
        interp_mean(mx, my, mz, &a, &b, &c);
        m = sqrtf(a * a + b * b + c * c);
        if (m < 1e-6f) break;
        x += stepSize * a / m; y += stepSize * b / m; z += stepSize * c / m;
    }
    return n;
}

EXPORT int LBW_GetNEN8100(int pedestrianZ, float threshold, float *outProbExceedance, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    int rc = check_slice(pedestrianZ, bufferSize);
    if (rc) return rc;
    if (!outProbExceedance) return fail(LBW_ERR_INVALID_PARAM, "null buffer");
    long n = slice_size();
    float *mean = malloc(sizeof(float) * (size_t)n), *sig = malloc(sizeof(float) * (size_t)n);
    if (!mean || !sig) { free(mean); free(sig); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
    slice_stats(pedestrianZ, mean, sig, NULL, NULL);
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            long s = i + (long)g_nx * j;
            float p;
            if (solid(i, j, pedestrianZ)) p = 0.f;
            else if (sig[s] <= 0.f) p = mean[s] > threshold ? 1.f : 0.f;
            else p = 0.5f * erfcf((threshold - mean[s]) / (1.41421356f * sig[s]));
            outProbExceedance[s] = p;
        }
    free(mean); free(sig);
    return LBW_OK;
}

/* Area fractions of the comfort classes 0..5 among the fluid cells, then the solid share of the
   slice; from the finalised weighted map when there is one, else the classes at pedestrianZ. */
EXPORT int LBW_GetComfortAreaFractions(int pedestrianZ, float *outFractions, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    if (!outFractions || bufferSize <= 0) return fail(LBW_ERR_INVALID_PARAM, "null buffer");
    if (pedestrianZ < 0 || pedestrianZ >= g_nz) return fail(LBW_ERR_INVALID_PARAM, "z index outside the domain");
    long n = slice_size();
    int *cls = g_finalComfort;
    int *own = NULL;
    if (!cls) {
        own = malloc(sizeof(int) * (size_t)n);
        if (!own) return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory");
        int rc = lawson_classes(pedestrianZ, own);
        if (rc) { free(own); return rc; }
        cls = own;
    }
    double count[NUM_CLASSES + 1] = {0};
    long fluid = 0;
    for (long s = 0; s < n; s++) {
        if (cls[s] < 0) { count[NUM_CLASSES]++; continue; }
        count[cls[s]]++;
        fluid++;
    }
    for (int c = 0; c < bufferSize && c <= NUM_CLASSES; c++)
        outFractions[c] = c < NUM_CLASSES ? (fluid > 0 ? (float)(count[c] / fluid) : 0.f) : (float)(count[c] / n);
    for (int c = NUM_CLASSES + 1; c < bufferSize; c++) outFractions[c] = 0.f;
    free(own);
    return LBW_OK;
}

EXPORT int LBW_AccumulateWeightedComfort(const int *comfortClasses, float weight, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    long n = slice_size();
    if (!comfortClasses || bufferSize != n || !(weight >= 0.f)) return fail(LBW_ERR_INVALID_PARAM, "classes must hold nx*ny entries and weight be >= 0");
    if (!g_hist) {
        g_hist = calloc((size_t)n * NUM_CLASSES, sizeof(double));
        g_histSolid = calloc((size_t)n, 1);
        if (!g_hist || !g_histSolid) { free_comfort(); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
    }
    for (long s = 0; s < n; s++) {
        int c = comfortClasses[s];
        if (c < 0) g_histSolid[s] = 1;
        else g_hist[s * NUM_CLASSES + (c >= NUM_CLASSES ? NUM_CLASSES - 1 : c)] += weight;
    }
    return LBW_OK;
}

/* Per cell the lowest class whose exceedance (weighted share of time in higher classes) is at
   most lawsonThresholdPct; -1 where no class was accumulated. */
EXPORT int LBW_FinalizeWeightedComfort(int *outComfort, int bufferSize, float lawsonThresholdPct) {
    GUARD;
    NEED_DOMAIN;
    long n = slice_size();
    if (!outComfort || bufferSize < n) return fail(LBW_ERR_INVALID_PARAM, "buffer smaller than nx*ny");
    if (!g_hist) return fail(LBW_ERR_INVALID_PARAM, "no weighted comfort accumulated");
    if (!g_finalComfort) {
        g_finalComfort = malloc(sizeof(int) * (size_t)n);
        if (!g_finalComfort) return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory");
    }
    for (long s = 0; s < n; s++) {
        const double *h = g_hist + s * NUM_CLASSES;
        double total = 0;
        for (int c = 0; c < NUM_CLASSES; c++) total += h[c];
        int cls = -1;
        if (total > 0) {
            double above = total;
            for (int c = 0; c < NUM_CLASSES; c++) {
                above -= h[c];
                if (above / total <= lawsonThresholdPct + 1e-12) { cls = c; break; }
            }
        }
        g_finalComfort[s] = cls;
        outComfort[s] = cls;
    }
    return LBW_OK;
}

EXPORT void LBW_ResetWeightedComfort(void) {
    GUARD;
    free_comfort();
}

/* ---------------------------------------------------------------- direction results and stats */

EXPORT int LBW_StoreDirectionResult(int directionIndex, int zIndex) {
    GUARD;
    NEED_DOMAIN;
    if (zIndex < 0 || zIndex >= g_nz) return fail(LBW_ERR_INVALID_PARAM, "z index outside the domain");
    long n = slice_size();
    DirResult *d = NULL;
    for (int k = 0; k < g_dirCount; k++) if (g_dirs[k].index == directionIndex) d = &g_dirs[k];
    if (!d) {
        DirResult *nd = realloc(g_dirs, sizeof(DirResult) * (size_t)(g_dirCount + 1));
        if (!nd) return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory");
        g_dirs = nd;
        d = &g_dirs[g_dirCount];
        memset(d, 0, sizeof *d);
        d->vx = malloc(sizeof(float) * (size_t)n); d->vy = malloc(sizeof(float) * (size_t)n);
        d->vz = malloc(sizeof(float) * (size_t)n); d->mag = malloc(sizeof(float) * (size_t)n);
        if (!d->vx || !d->vy || !d->vz || !d->mag) { free(d->vx); free(d->vy); free(d->vz); free(d->mag); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
        d->index = directionIndex;
        g_dirCount++;
    }
    extract_slice(zIndex, g_t, d->vx, d->vy, d->vz, d->mag);
    return LBW_OK;
}

EXPORT int LBW_GetDirectionResult(int directionIndex, float *outVx, float *outVy, float *outVz, float *outMag, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    long n = slice_size();
    if (bufferSize < n) return fail(LBW_ERR_INVALID_PARAM, "buffer smaller than nx*ny");
    for (int k = 0; k < g_dirCount; k++) {
        if (g_dirs[k].index != directionIndex) continue;
        if (outVx) memcpy(outVx, g_dirs[k].vx, sizeof(float) * (size_t)n);
        if (outVy) memcpy(outVy, g_dirs[k].vy, sizeof(float) * (size_t)n);
        if (outVz) memcpy(outVz, g_dirs[k].vz, sizeof(float) * (size_t)n);
        if (outMag) memcpy(outMag, g_dirs[k].mag, sizeof(float) * (size_t)n);
        return LBW_OK;
    }
    return fail(LBW_ERR_INVALID_PARAM, "no result stored under that direction index");
}

EXPORT void LBW_ClearDirectionResults(void) { GUARD; free_dirs(); }

EXPORT int LBW_AccumulateSliceStats(void) {
    GUARD;
    NEED_DOMAIN;
    if (g_magZ < 0) return fail(LBW_ERR_INVALID_PARAM, "no slice extracted yet");
    int rc = ensure_stats(g_magZ);
    if (rc) return rc;
    long n = slice_size();
    for (long s = 0; s < n; s++) {
        float m = g_curMag[s];
        if (g_statN == 0 || m > g_sMax[s]) g_sMax[s] = m;
        if (g_statN == 0 || m < g_sMin[s]) g_sMin[s] = m;
        g_sSum[s] += m;
        g_sSq[s] += (double)m * m;
    }
    g_statN++;
    return LBW_OK;
}

EXPORT int LBW_GetSliceStats(float *outMean, float *outTI, float *outMax, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    long n = slice_size();
    if (bufferSize < n) return fail(LBW_ERR_INVALID_PARAM, "buffer smaller than nx*ny");
    if (g_statN == 0) return fail(LBW_ERR_INVALID_PARAM, "no slice statistics accumulated");
    for (long s = 0; s < n; s++) {
        double m = g_sSum[s] / g_statN, var = g_sSq[s] / g_statN - m * m;
        if (outMean) outMean[s] = (float)m;
        if (outTI) outTI[s] = m > 1e-6 ? (float)(sqrt(var > 0 ? var : 0) / m) : 0.f;
        if (outMax) outMax[s] = g_sMax[s];
    }
    return LBW_OK;
}

EXPORT int LBW_AccumulateComponentStats(void) {
    GUARD;
    NEED_DOMAIN;
    if (g_magZ < 0) return fail(LBW_ERR_INVALID_PARAM, "no slice extracted yet");
    int rc = ensure_stats(g_magZ);
    if (rc) return rc;
    for (int j = 0; j < g_ny; j++)
        for (int i = 0; i < g_nx; i++) {
            float u[3];
            velocity_at_step(i, j, g_magZ, g_t, &u[0], &u[1], &u[2]);
            long s = i + (long)g_nx * j;
            for (int c = 0; c < 3; c++) { g_cSum[3 * s + c] += u[c]; g_cSq[3 * s + c] += (double)u[c] * u[c]; }
        }
    g_compN++;
    return LBW_OK;
}

/* ---------------------------------------------------------------- probes */

EXPORT int LBW_SetProbes(const int *probeX, const int *probeY, const int *probeZ, int numProbes, int historyLen) {
    GUARD;
    NEED_DOMAIN;
    if (!probeX || !probeY || !probeZ || numProbes <= 0 || historyLen <= 0) return fail(LBW_ERR_INVALID_PARAM, "bad probe arrays");
    for (int p = 0; p < numProbes; p++)
        if (!inside(probeX[p], probeY[p], probeZ[p])) return fail(LBW_ERR_INVALID_PARAM, "probe outside the domain");
    free_probes();
    g_px = malloc(sizeof(int) * (size_t)numProbes); g_py = malloc(sizeof(int) * (size_t)numProbes); g_pz = malloc(sizeof(int) * (size_t)numProbes);
    g_probeData = malloc(sizeof(float) * 3 * (size_t)numProbes * historyLen);
    g_probeSamples = calloc((size_t)numProbes, sizeof(long));
    if (!g_px || !g_py || !g_pz || !g_probeData || !g_probeSamples) { free_probes(); return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory"); }
    memcpy(g_px, probeX, sizeof(int) * (size_t)numProbes);
    memcpy(g_py, probeY, sizeof(int) * (size_t)numProbes);
    memcpy(g_pz, probeZ, sizeof(int) * (size_t)numProbes);
    g_probeCount = numProbes;
    g_probeHist = historyLen;
    return LBW_OK;
}

EXPORT int LBW_SampleProbes(void) {
    GUARD;
    NEED_DOMAIN;
    if (g_probeCount == 0) return fail(LBW_ERR_INVALID_PARAM, "no probes set");
    for (int p = 0; p < g_probeCount; p++) {
        float *slot = g_probeData + 3 * ((size_t)p * g_probeHist + (size_t)(g_probeSamples[p] % g_probeHist));
        velocity_at_step(g_px[p], g_py[p], g_pz[p], g_t, &slot[0], &slot[1], &slot[2]);
        g_probeSamples[p]++;
    }
    return LBW_OK;
}

/* ---------------------------------------------------------------- particles */

static float rnd(void) {
    g_rng = g_rng * 1664525u + 1013904223u;
    return (g_rng >> 8) * (1.f / 16777216.f);
}

/* A new particle at a random fluid cell of the lower quarter of the domain (voxel coordinates). */
static void spawn(Particle *p, int age) {
    int top = g_nz / 4 > 2 ? g_nz / 4 : (g_nz > 2 ? 2 : g_nz);
    for (int tries = 0; tries < 64; tries++) {
        float x = rnd() * (g_nx - 1), y = rnd() * (g_ny - 1), z = 1.f + rnd() * (top - 1);
        if (z > g_nz - 1) z = (float)(g_nz - 1);
        if (!solid_at(x, y, z)) { p->x = x; p->y = y; p->z = z; break; }
        p->x = x; p->y = y; p->z = z;
    }
    p->age = age;
    p->trailLen = 0;
}

EXPORT int LBW_InitParticles(int maxParticles, int maxAge) {
    GUARD;
    NEED_DOMAIN;
    if (maxParticles <= 0 || maxAge <= 0) return fail(LBW_ERR_INVALID_PARAM, "particle count and age must be > 0");
    free_particles();
    g_parts = calloc((size_t)maxParticles, sizeof(Particle));
    if (!g_parts) return fail(LBW_ERR_OUT_OF_MEMORY, "out of memory");
    g_partCount = maxParticles;
    g_partMaxAge = maxAge;
    for (int p = 0; p < maxParticles; p++) spawn(&g_parts[p], (int)(rnd() * maxAge));
    return LBW_OK;
}

/* Moves each particle with the wind for dt seconds (RK2); those that leave the domain, hit a
   solid, stall or outlive maxAge advections start again. */
EXPORT int LBW_AdvectParticles(float dt) {
    GUARD;
    NEED_DOMAIN;
    if (!g_parts) return fail(LBW_ERR_INVALID_PARAM, "particles not initialised");
    for (int i = 0; i < g_partCount; i++) {
        Particle *p = &g_parts[i];
        float a, b, c;
        interp_mean(p->x, p->y, p->z, &a, &b, &c);
        float mx = p->x + 0.5f * dt * a / g_dx, my = p->y + 0.5f * dt * b / g_dx, mz = p->z + 0.5f * dt * c / g_dx;
        interp_mean(mx, my, mz, &a, &b, &c);
        float nx = p->x + dt * a / g_dx, ny = p->y + dt * b / g_dx, nz = p->z + dt * c / g_dx;
        p->age++;
        if (p->age > g_partMaxAge || sqrtf(a * a + b * b + c * c) < 1e-6f || nx < 0.f || ny < 0.f || nz < 0.f ||
            nx > g_nx - 1 || ny > g_ny - 1 || nz > g_nz - 1 || solid_at(nx, ny, nz)) {
            spawn(p, 0);
            continue;
        }
        if (p->trailLen == TRAIL_MAX) {
            memmove(p->tx, p->tx + 1, sizeof(float) * (TRAIL_MAX - 1));
            memmove(p->ty, p->ty + 1, sizeof(float) * (TRAIL_MAX - 1));
            memmove(p->tz, p->tz + 1, sizeof(float) * (TRAIL_MAX - 1));
            p->trailLen--;
        }
        p->tx[p->trailLen] = p->x; p->ty[p->trailLen] = p->y; p->tz[p->trailLen] = p->z;
        p->trailLen++;
        p->x = nx; p->y = ny; p->z = nz;
    }
    return LBW_OK;
}

EXPORT int LBW_GetParticlePositions(float *outX, float *outY, float *outZ, float *outSpeed, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    if (!g_parts) return fail(LBW_ERR_INVALID_PARAM, "particles not initialised");
    if (!outX || !outY || !outZ || bufferSize < 0) return fail(LBW_ERR_INVALID_PARAM, "null buffer");
    for (int i = 0; i < bufferSize; i++) {
        if (i >= g_partCount) { outX[i] = outY[i] = outZ[i] = 0.f; if (outSpeed) outSpeed[i] = -1.f; continue; }
        const Particle *p = &g_parts[i];
        float a, b, c;
        interp_mean(p->x, p->y, p->z, &a, &b, &c);
        outX[i] = g_ox + p->x * g_dx;
        outY[i] = g_oy + p->y * g_dx;
        outZ[i] = g_oz + p->z * g_dx;
        if (outSpeed) outSpeed[i] = sqrtf(a * a + b * b + c * c);
    }
    return LBW_OK;
}

/* Trails step-major (entry t * particleCount + p, oldest first, the last step at the particle),
   bufferSize / particleCount steps; unused steps have z = -1e10. */
EXPORT int LBW_GetParticleTrails(float *outTrailX, float *outTrailY, float *outTrailZ, int bufferSize) {
    GUARD;
    NEED_DOMAIN;
    if (!g_parts) return fail(LBW_ERR_INVALID_PARAM, "particles not initialised");
    if (!outTrailX || !outTrailY || !outTrailZ || bufferSize < g_partCount) return fail(LBW_ERR_INVALID_PARAM, "buffer smaller than the particle count");
    int steps = bufferSize / g_partCount;
    for (int p = 0; p < g_partCount; p++) {
        const Particle *q = &g_parts[p];
        float hx[TRAIL_MAX + 1], hy[TRAIL_MAX + 1], hz[TRAIL_MAX + 1];
        int h = 0;
        for (int k = 0; k < q->trailLen; k++) { hx[h] = q->tx[k]; hy[h] = q->ty[k]; hz[h] = q->tz[k]; h++; }
        hx[h] = q->x; hy[h] = q->y; hz[h] = q->z; h++;
        for (int t = 0; t < steps; t++) {
            size_t o = (size_t)t * g_partCount + p;
            int src = h - steps + t;
            if (src < 0) { outTrailX[o] = outTrailY[o] = 0.f; outTrailZ[o] = -1e10f; continue; }
            outTrailX[o] = g_ox + hx[src] * g_dx;
            outTrailY[o] = g_oy + hy[src] * g_dx;
            outTrailZ[o] = g_oz + hz[src] * g_dx;
        }
    }
    return LBW_OK;
}

EXPORT void LBW_DestroyParticles(void) { GUARD; free_particles(); }
