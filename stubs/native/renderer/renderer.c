/*
 * Stand-in for Renderer.dll, the GPU ray tracer (OptiX/CUDA) imported by
 * src/Normero/Features/Semantic/Interop/OptiXNative.cs.
 *
 * A GPU renderer would outgrow its callers, so this is a plain CPU version: it keeps the triangles
 * uploaded by RT_SetScene in a bounding-volume hierarchy and answers every query with
 * Moeller-Trumbore ray casts against them. Nothing here is a fixed answer: every output is computed
 * from the uploaded scene, surface set, schedule, observers, boundary and materials.
 *
 * Geometry the rays hit:
 *  - Sun minutes, view analysis and radiation trace against the RT_SetScene triangles (the surface set
 *    and the sensor points are the receivers, never occluders).
 *  - The context queries (RT_ContextRayCast, RT_GetNeighborhoodHeights, RT_ComputeVisibility,
 *    RT_TerrainCast) trace against the RT_SetScene triangles; when no scene was set they trace against
 *    the surface set, whose vertices carry no faces, so each of its mesh ids stands as the bounding
 *    box of its vertices (OptiXSceneManager uploads scene meshes that way).
 *
 * Conventions (from the managed callers):
 *  - MeshDesc: vertices are vertexCount float3, indices are indexCount ints (a triangle list), the
 *    transform is a 3x4 row-major affine matrix [r00 r01 r02 tx; r10 r11 r12 ty; r20 r21 r22 tz];
 *    an all-zero transform (never filled in) is read as the identity.
 *  - RT_ContextRayCast writes the closest hit distance in (0, maxDistance], and -1 for a miss.
 *  - RT_TerrainCast casts straight down and writes the hit height, or -1 for a miss.
 *  - RT_Sun_*: output is minutes of direct sun per surface point: the sum of minutesPerStep over the
 *    schedule steps whose sun is above the horizon, in front of the point's normal and not blocked.
 *  - RT_RunViewAnalysis writes observerCount * targetCount floats, observer-major
 *    (out[o * targetCount + t]): 1 when target sample t is visible from observer o (within the
 *    distance, inside the field of view, facing the observer and not blocked), else 0.
 *  - Radiation fields: K_dir = DNI cos(i) when the sun is not blocked, K_dif = DHI * SVF,
 *    K_ref = albedo * GHI * (1 - SVF), L_sky and L_env are radiances (W/m2/sr) of the sky and of the
 *    surroundings; SVF / GVF are the cosine-weighted fractions of the hemisphere that see open sky /
 *    look below the horizon. The surroundings' albedo, emissivity and temperature are the means of
 *    the materials and thermal states given by RT_SetRadiationMaterials.
 *  - Receiver: six-direction mean radiant temperature of a standing person (weights 0.22 for the
 *    four sides, 0.06 for top and bottom), from a radiation field taken facing the receiver's
 *    orientation; fluxes are W/m2.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum {
    RT_SUCCESS = 0,
    RT_OUT_OF_MEMORY = -2,
    RT_INVALID_INPUT = -4,
    RT_NOT_INITIALIZED = -5,
    RT_NO_SCENE = -6,
};

#define PI_F 3.14159265358979f
#define SIGMA_SB 5.670373e-8f
#define RAY_EPS 1e-4f
#define NO_GROUP (-1)

typedef struct { float x, y, z; } Float3;

typedef struct {
    void *vertices;
    int vertexCount;
    void *indices;
    int indexCount;
    int meshId;
    float transform[12];
} MeshDesc;

typedef struct {
    Float3 position;
    Float3 viewDirection;
    float fovHorizontal;
    float fovVertical;
    int observerId;
} ViewObserver;

typedef struct {
    Float3 position;
    Float3 normal;
    float area;
    int targetId;
    int sampleId;
} TargetSample;

typedef struct {
    Float3 Direction;
    float Elevation;
    int TimeIndex;
} SunKey;

typedef struct {
    Float3 SunDirection;
    float DNI, DHI, SkyEffectiveTemp_K, L_down_sky, Ta_K, RH, Cloudiness;
} RadiationBoundaryState;

typedef struct {
    float Rho_sw, Tau_sw, Epsilon_lw, Alpha_sw;
    uint32_t ScatteringModel;
    float Tau_dir, Tau_dif, Padding1;
} RadiativeMaterial;

typedef struct {
    float K_dir, K_dif, K_ref, L_sky, L_env, SVF, GVF;
    uint32_t SampleCount;
    float Confidence;
} RadiationFieldResult;

typedef struct {
    float Ts_K;
    uint32_t ProviderType;
    float Ta_K, Padding;
} SurfaceThermalState;

typedef struct {
    uint32_t Type;
    Float3 Orientation;
    float Area_m2, Alpha_sw, Alpha_lw;
} ReceiverConfig;

typedef struct {
    float Q_sw_abs, Q_lw_abs, Q_rad_net, Tmrt_C, Q_sw_direct, Q_sw_diffuse, Q_sw_reflected;
} ReceiverAbsorbedResult;

_Static_assert(sizeof(MeshDesc) == 80, "MeshDesc layout");
_Static_assert(sizeof(ViewObserver) == 36, "ViewObserver layout");
_Static_assert(sizeof(TargetSample) == 36, "TargetSample layout");
_Static_assert(sizeof(SunKey) == 20, "SunKey layout");
_Static_assert(sizeof(RadiationBoundaryState) == 40, "RadiationBoundaryState layout");
_Static_assert(sizeof(RadiativeMaterial) == 32, "RadiativeMaterial layout");
_Static_assert(sizeof(RadiationFieldResult) == 36, "RadiationFieldResult layout");
_Static_assert(sizeof(SurfaceThermalState) == 16, "SurfaceThermalState layout");
_Static_assert(sizeof(ReceiverConfig) == 28, "ReceiverConfig layout");
_Static_assert(sizeof(ReceiverAbsorbedResult) == 28, "ReceiverAbsorbedResult layout");

/* ---------------------------------------------------------------- vector helpers */

static Float3 f3(float x, float y, float z) { Float3 r = {x, y, z}; return r; }
static Float3 add(Float3 a, Float3 b) { return f3(a.x + b.x, a.y + b.y, a.z + b.z); }
static Float3 sub(Float3 a, Float3 b) { return f3(a.x - b.x, a.y - b.y, a.z - b.z); }
static Float3 scale(Float3 a, float s) { return f3(a.x * s, a.y * s, a.z * s); }
static float dot(Float3 a, Float3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static Float3 cross(Float3 a, Float3 b) {
    return f3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}
static float len(Float3 a) { return sqrtf(dot(a, a)); }
/* Unit vector, or zero for a zero-length input. */
static Float3 unit(Float3 a) {
    float l = len(a);
    return l > 0.f ? scale(a, 1.f / l) : f3(0.f, 0.f, 0.f);
}
static float clampf(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }

/* Orthonormal frame (t, b) around the unit vector n. */
static void frame(Float3 n, Float3 *t, Float3 *b) {
    Float3 a = fabsf(n.x) < 0.9f ? f3(1.f, 0.f, 0.f) : f3(0.f, 1.f, 0.f);
    *t = unit(cross(a, n));
    *b = cross(n, *t);
}

/* k-th of n cosine-weighted directions about the unit normal n (stratified spiral, deterministic). */
static Float3 hemisphere_dir(Float3 n, Float3 t, Float3 b, int k, int count) {
    const float golden = 2.39996323f;
    float r = sqrtf((k + 0.5f) / (float)count);
    float phi = golden * (float)k;
    float lx = r * cosf(phi), ly = r * sinf(phi), lz = sqrtf(fmaxf(0.f, 1.f - r * r));
    return add(add(scale(t, lx), scale(b, ly)), scale(n, lz));
}

/* ---------------------------------------------------------------- triangle sets with a BVH */

typedef struct {
    Float3 v0, e1, e2;
    int group;
} Tri;

typedef struct {
    float bmin[3], bmax[3];
    int first; /* leaf: first triangle; inner: left child (right child is first + 1) */
    int count; /* leaf: triangle count; inner: 0 */
} Node;

typedef struct {
    float bmin[3], bmax[3];
} Box;

typedef struct {
    Tri *tris;
    int ntris;
    Node *nodes;
    int nnodes;
    Box *groups; /* bounds per group (group index = Tri.group) */
    int ngroups;
} TriSet;

static void set_free(TriSet *s) {
    free(s->tris);
    free(s->nodes);
    free(s->groups);
    memset(s, 0, sizeof(*s));
}

static void box_empty(float *bmin, float *bmax) {
    for (int a = 0; a < 3; a++) { bmin[a] = INFINITY; bmax[a] = -INFINITY; }
}
static void box_grow(float *bmin, float *bmax, Float3 p) {
    float v[3] = {p.x, p.y, p.z};
    for (int a = 0; a < 3; a++) {
        if (v[a] < bmin[a]) bmin[a] = v[a];
        if (v[a] > bmax[a]) bmax[a] = v[a];
    }
}
static Float3 tri_vertex(const Tri *t, int i) {
    return i == 0 ? t->v0 : (i == 1 ? add(t->v0, t->e1) : add(t->v0, t->e2));
}
static float tri_centroid(const Tri *t, int axis) {
    Float3 c = add(t->v0, scale(add(t->e1, t->e2), 1.f / 3.f));
    return axis == 0 ? c.x : (axis == 1 ? c.y : c.z);
}

static int g_sort_axis;
static int cmp_tri(const void *a, const void *b) {
    float ca = tri_centroid((const Tri *)a, g_sort_axis), cb = tri_centroid((const Tri *)b, g_sort_axis);
    return (ca > cb) - (ca < cb);
}

/* Builds node `ni` over tris[first, first+count): median split on the longest centroid axis. */
static void build_node(TriSet *s, int ni, int first, int count) {
    Node *n = &s->nodes[ni];
    box_empty(n->bmin, n->bmax);
    float cmin[3], cmax[3];
    box_empty(cmin, cmax);
    for (int i = first; i < first + count; i++) {
        for (int v = 0; v < 3; v++) box_grow(n->bmin, n->bmax, tri_vertex(&s->tris[i], v));
        box_grow(cmin, cmax, f3(tri_centroid(&s->tris[i], 0), tri_centroid(&s->tris[i], 1), tri_centroid(&s->tris[i], 2)));
    }
    if (count <= 4) {
        n->first = first;
        n->count = count;
        return;
    }
    int axis = 0;
    for (int a = 1; a < 3; a++)
        if (cmax[a] - cmin[a] > cmax[axis] - cmin[axis]) axis = a;
    g_sort_axis = axis;
    qsort(s->tris + first, (size_t)count, sizeof(Tri), cmp_tri);
    int half = count / 2;
    int left = s->nnodes;
    s->nnodes += 2;
    n->first = left;
    n->count = 0;
    build_node(s, left, first, half);
    build_node(s, left + 1, first + half, count - half);
}

static int set_build(TriSet *s) {
    if (s->ntris == 0) return RT_SUCCESS;
    s->nodes = (Node *)malloc(sizeof(Node) * (size_t)(2 * s->ntris));
    if (!s->nodes) return RT_OUT_OF_MEMORY;
    s->nnodes = 1;
    build_node(s, 0, 0, s->ntris);
    return RT_SUCCESS;
}

static int set_add_tri(TriSet *s, int *cap, Float3 a, Float3 b, Float3 c, int group) {
    Float3 e1 = sub(b, a), e2 = sub(c, a);
    if (len(cross(e1, e2)) <= 0.f) return RT_SUCCESS; /* degenerate: cannot be hit */
    if (s->ntris == *cap) {
        int ncap = *cap ? *cap * 2 : 256;
        Tri *nt = (Tri *)realloc(s->tris, sizeof(Tri) * (size_t)ncap);
        if (!nt) return RT_OUT_OF_MEMORY;
        s->tris = nt;
        *cap = ncap;
    }
    Tri *t = &s->tris[s->ntris++];
    t->v0 = a; t->e1 = e1; t->e2 = e2; t->group = group;
    box_grow(s->groups[group].bmin, s->groups[group].bmax, a);
    box_grow(s->groups[group].bmin, s->groups[group].bmax, b);
    box_grow(s->groups[group].bmin, s->groups[group].bmax, c);
    return RT_SUCCESS;
}

static int ray_box(const float *bmin, const float *bmax, Float3 o, Float3 inv, float tmin, float tmax) {
    float ov[3] = {o.x, o.y, o.z}, iv[3] = {inv.x, inv.y, inv.z};
    for (int a = 0; a < 3; a++) {
        float t0 = (bmin[a] - ov[a]) * iv[a], t1 = (bmax[a] - ov[a]) * iv[a];
        if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; }
        if (t0 > tmin) tmin = t0;
        if (t1 < tmax) tmax = t1;
        if (tmin > tmax) return 0;
    }
    return 1;
}

/* Moeller-Trumbore, both faces; returns t or -1. */
static float ray_tri(const Tri *t, Float3 o, Float3 d) {
    Float3 p = cross(d, t->e2);
    float det = dot(t->e1, p);
    if (fabsf(det) < 1e-12f) return -1.f;
    float inv = 1.f / det;
    Float3 s = sub(o, t->v0);
    float u = dot(s, p) * inv;
    if (u < 0.f || u > 1.f) return -1.f;
    Float3 q = cross(s, t->e1);
    float v = dot(d, q) * inv;
    if (v < 0.f || u + v > 1.f) return -1.f;
    return dot(t->e2, q) * inv;
}

/*
 * Closest (anyHit = 0) or first found (anyHit = 1) hit along o + t d, t in (tmin, tmax), skipping
 * triangles of the groups skipA and skipB. Returns 1 on a hit and sets *tHit.
 */
static int set_trace(const TriSet *s, Float3 o, Float3 d, float tmin, float tmax, int anyHit,
                     int skipA, int skipB, float *tHit) {
    if (s->ntris == 0) return 0;
    Float3 inv = f3(1.f / d.x, 1.f / d.y, 1.f / d.z);
    int stack[128], sp = 0, hit = 0;
    float best = tmax;
    stack[sp++] = 0;
    while (sp > 0) {
        const Node *n = &s->nodes[stack[--sp]];
        if (!ray_box(n->bmin, n->bmax, o, inv, tmin, best)) continue;
        if (n->count > 0) {
            for (int i = n->first; i < n->first + n->count; i++) {
                const Tri *t = &s->tris[i];
                if (t->group == skipA || t->group == skipB) continue;
                float th = ray_tri(t, o, d);
                if (th > tmin && th < best) {
                    best = th;
                    hit = 1;
                    if (anyHit) { *tHit = best; return 1; }
                }
            }
        } else if (sp < 126) {
            stack[sp++] = n->first;
            stack[sp++] = n->first + 1;
        }
    }
    if (hit) *tHit = best;
    return hit;
}

/* ---------------------------------------------------------------- engine state */

static int g_initialized;
static TriSet g_scene;         /* RT_SetScene */
static int g_sceneMeshes;
static TriSet g_proxy;         /* boxes of the surface-set mesh ids, for context queries */

static Float3 *g_surfPts, *g_surfNrm;
static int *g_surfIds;
static int g_surfCount;

static SunKey *g_sunKeys;
static int g_sunCount;
static float g_minutesPerStep, g_sunRayOffset;
static float *g_sunAccum;

static ViewObserver *g_observers;
static int g_observerCount;
static TargetSample *g_targets;
static int g_targetCount;

static RadiationBoundaryState g_boundary;
static int g_boundarySet;
static RadiativeMaterial *g_materials;
static int g_materialCount;
static SurfaceThermalState *g_thermal;
static int g_thermalCount;

/* Occluders of the context queries: the scene, else the surface-set boxes, else none. */
static const TriSet *context_set(void) {
    if (g_scene.ntris > 0) return &g_scene;
    if (g_proxy.ntris > 0) return &g_proxy;
    return NULL;
}

static int occluded(const TriSet *s, Float3 o, Float3 d, float tmax) {
    float t;
    return set_trace(s, o, d, RAY_EPS, tmax, 1, NO_GROUP, NO_GROUP, &t);
}

static void clear_all(void) {
    set_free(&g_scene);
    set_free(&g_proxy);
    g_sceneMeshes = 0;
    free(g_surfPts); free(g_surfNrm); free(g_surfIds); free(g_sunAccum);
    g_surfPts = g_surfNrm = NULL; g_surfIds = NULL; g_sunAccum = NULL;
    g_surfCount = 0;
    free(g_sunKeys); g_sunKeys = NULL; g_sunCount = 0;
    free(g_observers); g_observers = NULL; g_observerCount = 0;
    free(g_targets); g_targets = NULL; g_targetCount = 0;
    free(g_materials); g_materials = NULL; g_materialCount = 0;
    free(g_thermal); g_thermal = NULL; g_thermalCount = 0;
    g_boundarySet = 0;
}

/* ---------------------------------------------------------------- lifecycle */

EXPORT int RT_Init(int deviceId) {
    if (deviceId < 0) return RT_INVALID_INPUT;
    g_initialized = 1;
    return RT_SUCCESS;
}

EXPORT void RT_Shutdown(void) {
    clear_all();
    g_initialized = 0;
}

EXPORT int RT_CheckSystem(char *outInfo, int infoSize) {
    if (!outInfo || infoSize <= 0) return RT_INVALID_INPUT;
    snprintf(outInfo, (size_t)infoSize,
             "Renderer CPU stand-in (no GPU): initialized=%d; scene %d meshes, %d triangles; "
             "surface set %d points; sun schedule %d steps; view %d observers x %d targets",
             g_initialized, g_sceneMeshes, g_scene.ntris, g_surfCount, g_sunCount, g_observerCount,
             g_targetCount);
    return RT_SUCCESS;
}

/* ---------------------------------------------------------------- scene and surface set */

EXPORT int RT_SetScene(const MeshDesc *meshes, int meshCount) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (meshCount < 0 || (meshCount > 0 && !meshes)) return RT_INVALID_INPUT;
    set_free(&g_scene);
    g_sceneMeshes = 0;
    TriSet s = {0};
    int cap = 0;
    s.groups = (Box *)malloc(sizeof(Box) * (size_t)(meshCount > 0 ? meshCount : 1));
    if (!s.groups) return RT_OUT_OF_MEMORY;
    s.ngroups = meshCount;
    for (int m = 0; m < meshCount; m++) {
        const MeshDesc *md = &meshes[m];
        box_empty(s.groups[m].bmin, s.groups[m].bmax);
        if (md->vertexCount < 0 || md->indexCount < 0 ||
            (md->indexCount > 0 && (!md->vertices || !md->indices))) {
            set_free(&s);
            return RT_INVALID_INPUT;
        }
        const float *v = (const float *)md->vertices;
        const int *ix = (const int *)md->indices;
        float m12[12];
        int zero = 1;
        for (int k = 0; k < 12; k++) { m12[k] = md->transform[k]; if (m12[k] != 0.f) zero = 0; }
        if (zero) { memset(m12, 0, sizeof(m12)); m12[0] = m12[5] = m12[10] = 1.f; }
        for (int k = 0; k + 2 < md->indexCount; k += 3) {
            Float3 p[3];
            for (int c = 0; c < 3; c++) {
                int vi = ix[k + c];
                if (vi < 0 || vi >= md->vertexCount) { set_free(&s); return RT_INVALID_INPUT; }
                float x = v[3 * vi], y = v[3 * vi + 1], z = v[3 * vi + 2];
                p[c] = f3(m12[0] * x + m12[1] * y + m12[2] * z + m12[3],
                          m12[4] * x + m12[5] * y + m12[6] * z + m12[7],
                          m12[8] * x + m12[9] * y + m12[10] * z + m12[11]);
            }
            if (set_add_tri(&s, &cap, p[0], p[1], p[2], m) != RT_SUCCESS) { set_free(&s); return RT_OUT_OF_MEMORY; }
        }
    }
    if (set_build(&s) != RT_SUCCESS) { set_free(&s); return RT_OUT_OF_MEMORY; }
    g_scene = s;
    g_sceneMeshes = meshCount;
    return RT_SUCCESS;
}

/* The twelve triangles of an axis-aligned box. */
static int add_box(TriSet *s, int *cap, const Box *b, int group) {
    static const int q[6][4] = {{0, 1, 3, 2}, {4, 6, 7, 5}, {0, 4, 5, 1}, {2, 3, 7, 6}, {0, 2, 6, 4}, {1, 5, 7, 3}};
    Float3 c[8];
    for (int i = 0; i < 8; i++)
        c[i] = f3((i & 1) ? b->bmax[0] : b->bmin[0], (i & 2) ? b->bmax[1] : b->bmin[1], (i & 4) ? b->bmax[2] : b->bmin[2]);
    for (int f = 0; f < 6; f++) {
        if (set_add_tri(s, cap, c[q[f][0]], c[q[f][1]], c[q[f][2]], group) != RT_SUCCESS) return RT_OUT_OF_MEMORY;
        if (set_add_tri(s, cap, c[q[f][0]], c[q[f][2]], c[q[f][3]], group) != RT_SUCCESS) return RT_OUT_OF_MEMORY;
    }
    return RT_SUCCESS;
}

EXPORT int RT_SetSurfaceSet(const Float3 *pts, const Float3 *nrm, const int *meshIds, int count) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !pts || !nrm || !meshIds) return RT_INVALID_INPUT;
    Float3 *p = (Float3 *)malloc(sizeof(Float3) * (size_t)count);
    Float3 *n = (Float3 *)malloc(sizeof(Float3) * (size_t)count);
    int *ids = (int *)malloc(sizeof(int) * (size_t)count);
    float *acc = (float *)calloc((size_t)count, sizeof(float));
    if (!p || !n || !ids || !acc) { free(p); free(n); free(ids); free(acc); return RT_OUT_OF_MEMORY; }
    memcpy(p, pts, sizeof(Float3) * (size_t)count);
    memcpy(n, nrm, sizeof(Float3) * (size_t)count);
    memcpy(ids, meshIds, sizeof(int) * (size_t)count);

    /* Proxy occluders: one box per distinct mesh id, over that id's points. */
    int maxId = -1;
    for (int i = 0; i < count; i++) if (ids[i] > maxId) maxId = ids[i];
    TriSet s = {0};
    if (maxId >= 0) {
        s.ngroups = maxId + 1;
        s.groups = (Box *)malloc(sizeof(Box) * (size_t)s.ngroups);
        Box *pb = (Box *)malloc(sizeof(Box) * (size_t)s.ngroups);
        if (!s.groups || !pb) { free(pb); set_free(&s); free(p); free(n); free(ids); free(acc); return RT_OUT_OF_MEMORY; }
        for (int g = 0; g < s.ngroups; g++) { box_empty(s.groups[g].bmin, s.groups[g].bmax); box_empty(pb[g].bmin, pb[g].bmax); }
        for (int i = 0; i < count; i++) if (ids[i] >= 0) box_grow(pb[ids[i]].bmin, pb[ids[i]].bmax, p[i]);
        int cap = 0;
        for (int g = 0; g < s.ngroups; g++) {
            if (pb[g].bmin[0] > pb[g].bmax[0]) continue;
            if (add_box(&s, &cap, &pb[g], g) != RT_SUCCESS) { free(pb); set_free(&s); free(p); free(n); free(ids); free(acc); return RT_OUT_OF_MEMORY; }
        }
        free(pb);
        if (set_build(&s) != RT_SUCCESS) { set_free(&s); free(p); free(n); free(ids); free(acc); return RT_OUT_OF_MEMORY; }
    }
    set_free(&g_proxy);
    g_proxy = s;
    free(g_surfPts); free(g_surfNrm); free(g_surfIds); free(g_sunAccum);
    g_surfPts = p; g_surfNrm = n; g_surfIds = ids; g_sunAccum = acc;
    g_surfCount = count;
    return RT_SUCCESS;
}

/* ---------------------------------------------------------------- sun hours */

EXPORT void RT_Sun_Clear(void) {
    free(g_sunKeys);
    g_sunKeys = NULL;
    g_sunCount = 0;
    if (g_sunAccum) memset(g_sunAccum, 0, sizeof(float) * (size_t)g_surfCount);
}

EXPORT int RT_Sun_SetSchedule(const SunKey *keys, int count, float minutesPerStep, float rayOffset) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !keys || !(minutesPerStep >= 0.f)) return RT_INVALID_INPUT;
    SunKey *k = (SunKey *)malloc(sizeof(SunKey) * (size_t)count);
    if (!k) return RT_OUT_OF_MEMORY;
    memcpy(k, keys, sizeof(SunKey) * (size_t)count);
    for (int i = 0; i < count; i++) k[i].Direction = unit(k[i].Direction);
    free(g_sunKeys);
    g_sunKeys = k;
    g_sunCount = count;
    g_minutesPerStep = minutesPerStep;
    g_sunRayOffset = rayOffset;
    if (g_sunAccum) memset(g_sunAccum, 0, sizeof(float) * (size_t)g_surfCount);
    return RT_SUCCESS;
}

static void sun_accumulate(int first, int count) {
    int n = g_surfCount;
#pragma omp parallel for schedule(dynamic, 64)
    for (int i = 0; i < n; i++) {
        Float3 nrm = unit(g_surfNrm[i]);
        int hasNormal = len(nrm) > 0.f;
        float minutes = 0.f;
        for (int s = first; s < first + count; s++) {
            Float3 d = g_sunKeys[s].Direction;
            if (d.z <= 0.f) continue;                     /* sun below the horizon */
            if (hasNormal && dot(nrm, d) <= 0.f) continue; /* sun behind the surface */
            Float3 o = add(g_surfPts[i], scale(hasNormal ? nrm : d, g_sunRayOffset));
            if (!occluded(&g_scene, o, d, INFINITY)) minutes += g_minutesPerStep;
        }
        g_sunAccum[i] += minutes;
    }
}

EXPORT int RT_Sun_AccumulateTiles(int startIdx, int count, float *out_perVertexMinutes) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (g_surfCount == 0 || g_sunCount == 0) return RT_INVALID_INPUT;
    if (startIdx < 0 || count < 0 || startIdx + count > g_sunCount) return RT_INVALID_INPUT;
    sun_accumulate(startIdx, count);
    if (out_perVertexMinutes) memcpy(out_perVertexMinutes, g_sunAccum, sizeof(float) * (size_t)g_surfCount);
    return RT_SUCCESS;
}

EXPORT int RT_Sun_MegaBatchAccumulateTiles(float *out_perVertexMinutes) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (g_surfCount == 0 || g_sunCount == 0) return RT_INVALID_INPUT;
    memset(g_sunAccum, 0, sizeof(float) * (size_t)g_surfCount);
    sun_accumulate(0, g_sunCount);
    if (out_perVertexMinutes) memcpy(out_perVertexMinutes, g_sunAccum, sizeof(float) * (size_t)g_surfCount);
    return RT_SUCCESS;
}

/* ---------------------------------------------------------------- context queries */

EXPORT int RT_ContextRayCast(const Float3 *origins, const Float3 *directions, int pointCount, int raysPerPoint,
                             float maxDistance, float *out_distances) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (pointCount <= 0 || raysPerPoint <= 0 || !origins || !directions) return RT_INVALID_INPUT;
    const TriSet *s = context_set();
    if (!s) return RT_NO_SCENE;
    if (!out_distances) return RT_SUCCESS;
    int total = pointCount * raysPerPoint;
#pragma omp parallel for schedule(dynamic, 64)
    for (int r = 0; r < total; r++) {
        Float3 d = unit(directions[r]);
        float t;
        out_distances[r] = (len(d) > 0.f && set_trace(s, origins[r / raysPerPoint], d, RAY_EPS, maxDistance, 0,
                                                      NO_GROUP, NO_GROUP, &t)) ? t : -1.f;
    }
    return RT_SUCCESS;
}

/* Mean top height of the occluder groups whose plan bounds lie within radius of each point
   (groups whose plan bounds hold the point itself are its own and are left out); 0 if none. */
EXPORT int RT_GetNeighborhoodHeights(const Float3 *points, int count, float radius, float *out_heights) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !points || radius < 0.f) return RT_INVALID_INPUT;
    const TriSet *s = context_set();
    if (!s) return RT_NO_SCENE;
    if (!out_heights) return RT_SUCCESS;
    for (int i = 0; i < count; i++) {
        double sum = 0.0;
        int n = 0;
        for (int g = 0; g < s->ngroups; g++) {
            const Box *b = &s->groups[g];
            if (b->bmin[0] > b->bmax[0]) continue;
            float dx = fmaxf(fmaxf(b->bmin[0] - points[i].x, 0.f), points[i].x - b->bmax[0]);
            float dy = fmaxf(fmaxf(b->bmin[1] - points[i].y, 0.f), points[i].y - b->bmax[1]);
            if (dx <= 0.f && dy <= 0.f) continue;
            if (dx * dx + dy * dy <= radius * radius) { sum += b->bmax[2]; n++; }
        }
        out_heights[i] = n > 0 ? (float)(sum / n) : 0.f;
    }
    return RT_SUCCESS;
}

static int group_holding(const TriSet *s, Float3 p) {
    const float tol = 1e-3f;
    for (int g = 0; g < s->ngroups; g++) {
        const Box *b = &s->groups[g];
        if (p.x >= b->bmin[0] - tol && p.x <= b->bmax[0] + tol && p.y >= b->bmin[1] - tol &&
            p.y <= b->bmax[1] + tol && p.z >= b->bmin[2] - tol && p.z <= b->bmax[2] + tol)
            return g;
    }
    return NO_GROUP;
}

/* 1 when nothing lies between the pair, else 0; the objects holding either end (rays from one
   object's centroid to another's) do not block their own line of sight. */
EXPORT int RT_ComputeVisibility(const Float3 *from, const Float3 *to, int count, float *out_visibility) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !from || !to) return RT_INVALID_INPUT;
    const TriSet *s = context_set();
    if (!s) return RT_NO_SCENE;
    if (!out_visibility) return RT_SUCCESS;
    for (int i = 0; i < count; i++) {
        Float3 v = sub(to[i], from[i]);
        float dist = len(v);
        float t;
        if (dist <= RAY_EPS) { out_visibility[i] = 1.f; continue; }
        int blocked = set_trace(s, from[i], scale(v, 1.f / dist), RAY_EPS, dist - RAY_EPS, 1,
                                group_holding(s, from[i]), group_holding(s, to[i]), &t);
        out_visibility[i] = blocked ? 0.f : 1.f;
    }
    return RT_SUCCESS;
}

EXPORT int RT_TerrainCast(const Float3 *rayOrigins, int numRays, float *outElevations) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (numRays <= 0 || !rayOrigins || !outElevations) return RT_INVALID_INPUT;
    const TriSet *s = context_set();
    if (!s) return RT_NO_SCENE;
    Float3 down = f3(0.f, 0.f, -1.f);
#pragma omp parallel for schedule(dynamic, 64)
    for (int i = 0; i < numRays; i++) {
        float t;
        outElevations[i] = set_trace(s, rayOrigins[i], down, RAY_EPS, INFINITY, 0, NO_GROUP, NO_GROUP, &t)
                               ? rayOrigins[i].z - t : -1.f;
    }
    return RT_SUCCESS;
}

/* ---------------------------------------------------------------- view analysis */

EXPORT int RT_SetViewObservers(const ViewObserver *observers, int count) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !observers) return RT_INVALID_INPUT;
    ViewObserver *o = (ViewObserver *)malloc(sizeof(ViewObserver) * (size_t)count);
    if (!o) return RT_OUT_OF_MEMORY;
    memcpy(o, observers, sizeof(ViewObserver) * (size_t)count);
    free(g_observers);
    g_observers = o;
    g_observerCount = count;
    return RT_SUCCESS;
}

EXPORT int RT_SetViewTargets(const TargetSample *targets, int count) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !targets) return RT_INVALID_INPUT;
    TargetSample *t = (TargetSample *)malloc(sizeof(TargetSample) * (size_t)count);
    if (!t) return RT_OUT_OF_MEMORY;
    memcpy(t, targets, sizeof(TargetSample) * (size_t)count);
    free(g_targets);
    g_targets = t;
    g_targetCount = count;
    return RT_SUCCESS;
}

/* Inside the observer's field of view (degrees; a horizontal fov outside (0, 360) sees all round). */
static int in_view(const ViewObserver *ob, Float3 toTarget) {
    Float3 vd = ob->viewDirection;
    if (len(vd) <= 0.f || !(ob->fovHorizontal > 0.f && ob->fovHorizontal < 360.f)) return 1;
    float azT = atan2f(toTarget.y, toTarget.x), azV = atan2f(vd.y, vd.x);
    float dAz = fabsf(azT - azV);
    if (dAz > PI_F) dAz = 2.f * PI_F - dAz;
    if (dAz * 180.f / PI_F > 0.5f * ob->fovHorizontal) return 0;
    if (ob->fovVertical > 0.f && ob->fovVertical < 180.f) {
        float elT = atan2f(toTarget.z, sqrtf(toTarget.x * toTarget.x + toTarget.y * toTarget.y));
        float elV = atan2f(vd.z, sqrtf(vd.x * vd.x + vd.y * vd.y));
        if (fabsf(elT - elV) * 180.f / PI_F > 0.5f * ob->fovVertical) return 0;
    }
    return 1;
}

EXPORT int RT_RunViewAnalysis(float maxDistance, float rayOffset, float *out_visibilityBuffer) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (!out_visibilityBuffer || g_observerCount == 0 || g_targetCount == 0) return RT_INVALID_INPUT;
    int total = g_observerCount * g_targetCount;
#pragma omp parallel for schedule(dynamic, 64)
    for (int k = 0; k < total; k++) {
        const ViewObserver *ob = &g_observers[k / g_targetCount];
        const TargetSample *tg = &g_targets[k % g_targetCount];
        Float3 n = unit(tg->normal);
        Float3 end = add(tg->position, scale(n, rayOffset));
        Float3 v = sub(end, ob->position);
        float dist = len(v);
        float vis = 0.f;
        if (dist <= RAY_EPS) {
            vis = 1.f;
        } else if ((maxDistance <= 0.f || dist <= maxDistance) && in_view(ob, v) &&
                   (len(n) <= 0.f || dot(n, v) < 0.f) &&
                   !occluded(&g_scene, ob->position, scale(v, 1.f / dist), dist - RAY_EPS)) {
            vis = 1.f;
        }
        out_visibilityBuffer[k] = vis;
    }
    return RT_SUCCESS;
}

/* ---------------------------------------------------------------- radiation */

EXPORT int RT_SetRadiationBoundary(const RadiationBoundaryState *boundary) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (!boundary) return RT_INVALID_INPUT;
    g_boundary = *boundary;
    g_boundarySet = 1;
    return RT_SUCCESS;
}

EXPORT int RT_SetRadiationMaterials(const RadiativeMaterial *materials, int materialCount,
                                    const SurfaceThermalState *thermalStates, int patchCount) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (materialCount < 0 || patchCount < 0 || (materialCount > 0 && !materials) ||
        (patchCount > 0 && !thermalStates))
        return RT_INVALID_INPUT;
    RadiativeMaterial *m = NULL;
    SurfaceThermalState *t = NULL;
    if (materialCount > 0) {
        m = (RadiativeMaterial *)malloc(sizeof(RadiativeMaterial) * (size_t)materialCount);
        if (!m) return RT_OUT_OF_MEMORY;
        memcpy(m, materials, sizeof(RadiativeMaterial) * (size_t)materialCount);
    }
    if (patchCount > 0) {
        t = (SurfaceThermalState *)malloc(sizeof(SurfaceThermalState) * (size_t)patchCount);
        if (!t) { free(m); return RT_OUT_OF_MEMORY; }
        memcpy(t, thermalStates, sizeof(SurfaceThermalState) * (size_t)patchCount);
    }
    free(g_materials); free(g_thermal);
    g_materials = m; g_materialCount = materialCount;
    g_thermal = t; g_thermalCount = patchCount;
    return RT_SUCCESS;
}

/* Surroundings: mean albedo and emissivity of the materials, mean surface temperature of the
   thermal states (air temperature of the boundary when none are given). */
static void surroundings(const RadiationBoundaryState *b, float *albedo, float *emissivity, float *tempK) {
    double rho = 0.0, eps = 0.0, ts = 0.0;
    for (int i = 0; i < g_materialCount; i++) { rho += g_materials[i].Rho_sw; eps += g_materials[i].Epsilon_lw; }
    for (int i = 0; i < g_thermalCount; i++) ts += g_thermal[i].Ts_K;
    *albedo = g_materialCount > 0 ? (float)(rho / g_materialCount) : 0.2f;
    *emissivity = g_materialCount > 0 ? (float)(eps / g_materialCount) : 0.9f;
    *tempK = g_thermalCount > 0 ? (float)(ts / g_thermalCount) : b->Ta_K;
}

/* What a patch sees of the hemisphere about its normal. */
typedef struct { float sky, ground, obstructed; int samples; } Hemisphere;

static Hemisphere sample_hemisphere(Float3 o, Float3 n, int samples) {
    Hemisphere h = {0.f, 0.f, 0.f, samples};
    Float3 t, b;
    frame(n, &t, &b);
    int sky = 0, ground = 0, obstructed = 0;
    for (int k = 0; k < samples; k++) {
        Float3 d = hemisphere_dir(n, t, b, k, samples);
        if (d.z < 0.f) ground++;
        else if (occluded(&g_scene, o, d, INFINITY)) obstructed++;
        else sky++;
    }
    h.sky = (float)sky / samples;
    h.ground = (float)ground / samples;
    h.obstructed = (float)obstructed / samples;
    return h;
}

static RadiationFieldResult field_from(const Hemisphere *h, int sunlit, Float3 n, const RadiationBoundaryState *b) {
    RadiationFieldResult r;
    float albedo, eps, tK;
    surroundings(b, &albedo, &eps, &tK);
    Float3 s = unit(b->SunDirection);
    float cosi = dot(n, s);
    float ghi = b->DNI * fmaxf(0.f, s.z) + b->DHI;
    r.K_dir = (sunlit && s.z > 0.f && cosi > 0.f) ? b->DNI * cosi : 0.f;
    r.K_dif = b->DHI * h->sky;
    r.K_ref = albedo * ghi * (1.f - h->sky);
    r.L_sky = h->sky * b->L_down_sky / PI_F;
    r.L_env = (1.f - h->sky) * eps * SIGMA_SB * tK * tK * tK * tK / PI_F;
    r.SVF = h->sky;
    r.GVF = h->ground;
    r.SampleCount = (uint32_t)h->samples;
    float p = h->sky, nS = (float)h->samples;
    r.Confidence = clampf(1.f - 2.f * sqrtf((p * (1.f - p) + 0.25f / nS) / nS), 0.f, 1.f);
    return r;
}

static int sun_visible(Float3 o, const RadiationBoundaryState *b) {
    Float3 s = unit(b->SunDirection);
    return s.z > 0.f && !occluded(&g_scene, o, s, INFINITY);
}

EXPORT int RT_ComputeRadiationFields(const float *pts, const float *nrm, int count, float rayOffset,
                                     int samplesPerPoint, RadiationFieldResult *out_fields) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !pts || !nrm || !out_fields || samplesPerPoint <= 0 || !g_boundarySet) return RT_INVALID_INPUT;
    if (g_scene.ntris == 0) return RT_NO_SCENE;
#pragma omp parallel for schedule(dynamic, 16)
    for (int i = 0; i < count; i++) {
        Float3 n = unit(f3(nrm[3 * i], nrm[3 * i + 1], nrm[3 * i + 2]));
        if (len(n) <= 0.f) n = f3(0.f, 0.f, 1.f);
        Float3 o = add(f3(pts[3 * i], pts[3 * i + 1], pts[3 * i + 2]), scale(n, rayOffset));
        Hemisphere h = sample_hemisphere(o, n, samplesPerPoint);
        out_fields[i] = field_from(&h, sun_visible(o, &g_boundary), n, &g_boundary);
    }
    return RT_SUCCESS;
}

EXPORT int RT_ComputeRadiationFieldsBatched(const float *pts, const float *nrm, int patchCount,
                                            const RadiationBoundaryState *boundaries, int hourCount,
                                            float rayOffset, int samplesPerPoint, RadiationFieldResult *out_fields) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (patchCount <= 0 || hourCount <= 0 || !pts || !nrm || !boundaries || !out_fields || samplesPerPoint <= 0)
        return RT_INVALID_INPUT;
    if (g_scene.ntris == 0) return RT_NO_SCENE;
#pragma omp parallel for schedule(dynamic, 16)
    for (int i = 0; i < patchCount; i++) {
        Float3 n = unit(f3(nrm[3 * i], nrm[3 * i + 1], nrm[3 * i + 2]));
        if (len(n) <= 0.f) n = f3(0.f, 0.f, 1.f);
        Float3 o = add(f3(pts[3 * i], pts[3 * i + 1], pts[3 * i + 2]), scale(n, rayOffset));
        Hemisphere h = sample_hemisphere(o, n, samplesPerPoint);
        for (int hr = 0; hr < hourCount; hr++)
            out_fields[(size_t)hr * patchCount + i] = field_from(&h, sun_visible(o, &boundaries[hr]), n, &boundaries[hr]);
    }
    return RT_SUCCESS;
}

/*
 * Absorbed radiation and mean radiant temperature from a field taken facing the receiver's
 * orientation `up`. sunlit is the unblocked share of the direct beam at the receiver (0..1).
 */
static ReceiverAbsorbedResult receiver_from_field(const RadiationFieldResult *f, const RadiationBoundaryState *b,
                                                  const ReceiverConfig *rc, float sunlit) {
    ReceiverAbsorbedResult r;
    float albedo, eps, tK;
    surroundings(b, &albedo, &eps, &tK);
    Float3 up = unit(rc->Orientation);
    if (len(up) <= 0.f) up = f3(0.f, 0.f, 1.f);
    Float3 t, bt;
    frame(up, &t, &bt);
    Float3 s = unit(b->SunDirection);
    float sUp = dot(s, up);
    float ghi = b->DNI * fmaxf(0.f, sUp) + b->DHI;
    float kUp = albedo * ghi;                              /* from the ground below */
    float lDown = PI_F * (f->L_sky + f->L_env);
    float lUp = eps * SIGMA_SB * b->Ta_K * b->Ta_K * b->Ta_K * b->Ta_K;
    float aSw = rc->Alpha_sw, aLw = rc->Alpha_lw > 0.f ? rc->Alpha_lw : 0.97f;
    float dir, dif, ref, lw;
    if (rc->Type == 0) {
        const float wSide = 0.22f, wVert = 0.06f;
        float side = fmaxf(0.f, dot(s, t)) + fmaxf(0.f, -dot(s, t)) + fmaxf(0.f, dot(s, bt)) + fmaxf(0.f, -dot(s, bt));
        dir = sunlit * b->DNI * (wSide * side + wVert * fmaxf(0.f, sUp));
        dif = wVert * f->K_dif + 4.f * wSide * 0.5f * f->K_dif;
        ref = wVert * (f->K_ref + kUp) + 4.f * wSide * 0.5f * (f->K_ref + kUp);
        lw = wVert * (lDown + lUp) + 4.f * wSide * 0.5f * (lDown + lUp);
    } else {
        /* Any other receiver is a flat plate facing its orientation. */
        dir = f->K_dir;
        dif = f->K_dif;
        ref = f->K_ref;
        lw = lDown;
    }
    r.Q_sw_direct = aSw * dir;
    r.Q_sw_diffuse = aSw * dif;
    r.Q_sw_reflected = aSw * ref;
    r.Q_sw_abs = r.Q_sw_direct + r.Q_sw_diffuse + r.Q_sw_reflected;
    r.Q_lw_abs = aLw * lw;
    float sStr = r.Q_sw_abs + r.Q_lw_abs;
    r.Tmrt_C = powf(fmaxf(sStr, 0.f) / (aLw * SIGMA_SB), 0.25f) - 273.15f;
    r.Q_rad_net = sStr - aLw * SIGMA_SB * b->Ta_K * b->Ta_K * b->Ta_K * b->Ta_K;
    return r;
}

EXPORT int RT_ComputeReceiverAbsorbed(const float *pts, int count, const ReceiverConfig *receiver, float rayOffset,
                                      int samplesPerPoint, ReceiverAbsorbedResult *out_absorbed) {
    if (!g_initialized) return RT_NOT_INITIALIZED;
    if (count <= 0 || !pts || !receiver || !out_absorbed || samplesPerPoint <= 0 || !g_boundarySet)
        return RT_INVALID_INPUT;
    if (g_scene.ntris == 0) return RT_NO_SCENE;
    Float3 up = unit(receiver->Orientation);
    if (len(up) <= 0.f) up = f3(0.f, 0.f, 1.f);
#pragma omp parallel for schedule(dynamic, 16)
    for (int i = 0; i < count; i++) {
        Float3 p = f3(pts[3 * i], pts[3 * i + 1], pts[3 * i + 2]);
        Float3 o = add(p, scale(up, rayOffset));
        Hemisphere h = sample_hemisphere(o, up, samplesPerPoint);
        int sunlit = sun_visible(o, &g_boundary);
        RadiationFieldResult f = field_from(&h, sunlit, up, &g_boundary);
        out_absorbed[i] = receiver_from_field(&f, &g_boundary, receiver, sunlit ? 1.f : 0.f);
    }
    return RT_SUCCESS;
}

/* No rays: the fields were taken facing the receiver orientation; the share of the direct beam that
   reaches the receiver is read back from K_dir against DNI cos(i). */
EXPORT int RT_ComputeReceiverAbsorbedBatched(const RadiationFieldResult *fields, const RadiationBoundaryState *boundaries,
                                             int sensorCount, int hourCount, const ReceiverConfig *receiver,
                                             ReceiverAbsorbedResult *out_absorbed) {
    if (!fields || !boundaries || !receiver || !out_absorbed || sensorCount <= 0 || hourCount <= 0)
        return RT_INVALID_INPUT;
    Float3 up = unit(receiver->Orientation);
    if (len(up) <= 0.f) up = f3(0.f, 0.f, 1.f);
    for (int h = 0; h < hourCount; h++) {
        const RadiationBoundaryState *b = &boundaries[h];
        float beam = b->DNI * dot(unit(b->SunDirection), up);
        for (int s = 0; s < sensorCount; s++) {
            size_t k = (size_t)h * sensorCount + s;
            float sunlit = beam > 1e-6f ? clampf(fields[k].K_dir / beam, 0.f, 1.f) : 0.f;
            out_absorbed[k] = receiver_from_field(&fields[k], b, receiver, sunlit);
        }
    }
    return RT_SUCCESS;
}
