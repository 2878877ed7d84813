/*
 * Stand-in for ComputeCore.dll, the Nord2000 / CNOSSOS-EU sound propagation kernel imported by
 * src/Normero/Features/Acoustics/Core/NativeMethods.cs (called by AcousticsHandler).
 *
 * A propagation kernel would outgrow its caller, so this is the plainest engineering form of each
 * term the snapshot carries, per source-receiver pair and per one-third-octave band (27 bands,
 * 25 Hz to 10 kHz), in the spirit of ISO 9613:
 *  - geometric spreading of a point source: 20 lg d + 11 dB;
 *  - air absorption: ISO 9613-1 coefficient from temperature, relative humidity (%) and pressure
 *    (kPa), times d;
 *  - ground: ground factor G from the flow resistivity (1 at 300 kPa s/m2 or softer, 0 at 20000 or
 *    harder, log interpolation), A_gr = G * max(0, 4.8 - (2 hm / d)(17 + 300 / d)) - 3 (1 - G), hm the
 *    mean height of the path above the ground (the terrain profile of the pair when the snapshot
 *    uses profiles, else the lower of source and receiver as ground);
 *  - barrier: of the wall segments the path crosses in plan and whose top rises above the line of
 *    sight, the one with the largest path difference z gives Dz = 10 lg(3 + 20 z / lambda), at most
 *    20 dB (25 dB when two or more walls are crossed); A_bar = max(0, Dz - A_gr); sound through the
 *    walls (sum of their transmission losses) is added energetically;
 *  - meteorology: each class has a sound-speed gradient from the lin-log profile
 *    (dc/dz = A + B / (hm + z0), A raised by 0.6 x the temperature gradient, B by the wind component
 *    along the path over ln(10 / z0), the wind component as AcousticsHandler draws its rays:
 *    speed * cos(windDir - bearing of source->receiver)); the ray sagitta s = d^2 |dc/dz| / (8 c)
 *    removes the ground term progressively under downward refraction and adds a shadow-zone term
 *    min(20, 10 lg(s / hm)) under upward refraction; classes are summed energetically with their
 *    weights.
 * The band levels of all sources are summed energetically per receiver; TotalLevels is the
 * A-weighted total in dB, SpectralLevels (optional) the unweighted band levels, DebugData (optional)
 * the terms of the strongest contribution per receiver and band. A receiver that nothing reaches
 * gets -999.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define NUM_BANDS 27
#define NO_LEVEL (-999.f)

typedef struct {
    int64_t SnapshotHash;
    int32_t NumSources;
    const float *SourceX, *SourceY, *SourceZ;
    const float *SourceLw;
    int32_t NumReceivers;
    const float *ReceiverX, *ReceiverY, *ReceiverZ;
    float TempCelsius, RelHumidity, AirPressure;
    float FlowResistivity, LinLogA, LinLogB, Z0;
    int32_t NumObstacles;
    const struct ObstacleNative *Obstacles;
    int32_t NumMeteo;
    const struct MeteoDataNative *MeteoClasses;
    const float *ReceiverWindSpeed, *ReceiverWindDir, *ReceiverTemp;
    uint8_t UseCuda;
    int32_t NumProfiles;
    const struct TerrainProfileNative *Profiles;
    uint8_t UseTerrainProfiles;
    int64_t TimestampTicks;
} KernelSnapshotNative;

typedef struct {
    int32_t NumReceivers;
    float *TotalLevels;
    float *SpectralLevels;
    struct TermDebugData *DebugData;
} KernelResultNative;

typedef struct ObstacleNative {
    float X1, Y1, X2, Y2, Height, Thickness, TransmissionLoss;
} ObstacleNative;

typedef struct MeteoDataNative {
    const char *Name;
    double Temperature, Humidity, WindSpeed, WindDir, TGradient, Weight;
} MeteoDataNative;

typedef struct TerrainProfileNative {
    int32_t NumSamples;
    const float *HorizontalDist, *Elevation, *Sigma;
} TerrainProfileNative;

typedef struct TermDebugData {
    int32_t ReceiverIndex;
    float SpreadingDb, AbsorptionDb, GroundDb, DiffractionDb, MeteoDb;
} TermDebugData;

_Static_assert(sizeof(KernelSnapshotNative) == 192, "KernelSnapshotNative layout");
_Static_assert(sizeof(KernelResultNative) == 32, "KernelResultNative layout");
_Static_assert(sizeof(ObstacleNative) == 28, "ObstacleNative layout");
_Static_assert(sizeof(MeteoDataNative) == 56, "MeteoDataNative layout");
_Static_assert(sizeof(TerrainProfileNative) == 32, "TerrainProfileNative layout");

static const double kBandHz[NUM_BANDS] = {25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500,
                                          630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000};
static const double kAWeight[NUM_BANDS] = {-44.7, -39.4, -34.6, -30.2, -26.2, -22.5, -19.1, -16.1, -13.4,
                                           -10.9, -8.6, -6.6, -4.8, -3.2, -1.9, -0.8, 0, 0.6, 1.0, 1.2, 1.3,
                                           1.2, 1.0, 0.5, -0.1, -1.1, -2.5};

/* ISO 9613-1 pure-tone attenuation coefficient in dB/m. */
static double air_absorption(double f, double tempC, double rhPct, double pKpa) {
    const double pr = 101.325, t0 = 293.15, t01 = 273.16;
    double T = tempC + 273.15, pa = pKpa > 0 ? pKpa : pr;
    double psat = pow(10.0, -6.8346 * pow(t01 / T, 1.261) + 4.6151);
    double h = rhPct * psat / (pa / pr);
    double frO = (pa / pr) * (24.0 + 4.04e4 * h * (0.02 + h) / (0.391 + h));
    double frN = (pa / pr) * pow(T / t0, -0.5) * (9.0 + 280.0 * h * exp(-4.170 * (pow(T / t0, -1.0 / 3.0) - 1.0)));
    return 8.686 * f * f *
           (1.84e-11 * (pr / pa) * sqrt(T / t0) +
            pow(T / t0, -2.5) * (0.01275 * exp(-2239.1 / T) / (frO + f * f / frO) +
                                 0.1068 * exp(-3352.0 / T) / (frN + f * f / frN)));
}

static double ground_factor(double sigma) {
    if (!(sigma > 0)) return 0.0;
    if (sigma <= 300.0) return 1.0;
    if (sigma >= 20000.0) return 0.0;
    return log(20000.0 / sigma) / log(20000.0 / 300.0);
}

/* One weather class as the kernel uses it. */
typedef struct {
    double weight, c0, gradA, windSpeed, windDir;
    double alpha[NUM_BANDS];
} Meteo;

static void meteo_set(Meteo *m, double weight, double tempC, double rhPct, double pKpa, double tGrad,
                      double windSpeed, double windDir, double linLogA) {
    m->weight = weight;
    m->c0 = 331.3 + 0.606 * tempC;
    m->gradA = linLogA + 0.6 * tGrad;
    m->windSpeed = windSpeed;
    m->windDir = windDir;
    for (int b = 0; b < NUM_BANDS; b++) m->alpha[b] = air_absorption(kBandHz[b], tempC, rhPct, pKpa);
}

/* Geometry of one source-receiver pair, common to all classes and bands. */
typedef struct {
    double d, plan, bearingDeg, hm, groundDb;
    int blocked, wallsCrossed;
    double pathDiff, transmissionDb;
} Path;

static void pair_path(const KernelSnapshotNative *s, int si, int ri, Path *p) {
    double sx = s->SourceX[si], sy = s->SourceY[si], sz = s->SourceZ[si];
    double rx = s->ReceiverX[ri], ry = s->ReceiverY[ri], rz = s->ReceiverZ[ri];
    double dx = rx - sx, dy = ry - sy, dz = rz - sz;
    p->plan = sqrt(dx * dx + dy * dy);
    p->d = fmax(1.0, sqrt(dx * dx + dy * dy + dz * dz));
    p->bearingDeg = atan2(dy, dx) * 180.0 / M_PI;

    /* Ground: mean height of the line of sight above the terrain, and its flow resistivity. */
    double sigma = s->FlowResistivity;
    const TerrainProfileNative *prof = NULL;
    if (s->UseTerrainProfiles && s->Profiles && s->NumProfiles == s->NumSources * s->NumReceivers)
        prof = &s->Profiles[(size_t)si * s->NumReceivers + ri];
    if (prof && prof->NumSamples > 0 && prof->Elevation) {
        double sumH = 0, sumS = 0;
        int nS = 0;
        for (int k = 0; k < prof->NumSamples; k++) {
            double t = prof->NumSamples > 1 ? (double)k / (prof->NumSamples - 1) : 0.5;
            if (prof->HorizontalDist && p->plan > 0) t = fmin(1.0, fmax(0.0, prof->HorizontalDist[k] / p->plan));
            sumH += fmax(0.0, sz + t * dz - prof->Elevation[k]);
            if (prof->Sigma && prof->Sigma[k] > 0) { sumS += prof->Sigma[k]; nS++; }
        }
        p->hm = sumH / prof->NumSamples;
        if (nS > 0) sigma = sumS / nS;
    } else {
        double zg = fmin(sz, rz);
        p->hm = 0.5 * ((sz - zg) + (rz - zg));
    }
    double G = ground_factor(sigma);
    double porous = fmax(0.0, 4.8 - (2.0 * p->hm / p->d) * (17.0 + 300.0 / p->d));
    p->groundDb = G * porous - 3.0 * (1.0 - G);

    /* Barrier: walls crossed in plan whose top lies above the line of sight. */
    p->blocked = 0;
    p->wallsCrossed = 0;
    p->pathDiff = 0;
    p->transmissionDb = 0;
    for (int w = 0; w < s->NumObstacles && s->Obstacles; w++) {
        const ObstacleNative *o = &s->Obstacles[w];
        double ex = o->X2 - o->X1, ey = o->Y2 - o->Y1;
        double den = dx * ey - dy * ex;
        if (fabs(den) < 1e-12) continue;
        double t = ((o->X1 - sx) * ey - (o->Y1 - sy) * ex) / den;
        double u = ((o->X1 - sx) * dy - (o->Y1 - sy) * dx) / den;
        if (t <= 0 || t >= 1 || u < 0 || u > 1) continue;
        double zLos = sz + t * dz;
        if (o->Height <= zLos) continue;
        double a = sqrt(pow(t * p->plan, 2) + pow(o->Height - sz, 2));
        double b = sqrt(pow((1 - t) * p->plan, 2) + pow(o->Height - rz, 2));
        double delta = a + b - sqrt(p->plan * p->plan + dz * dz);
        p->blocked = 1;
        p->wallsCrossed++;
        if (delta > p->pathDiff) p->pathDiff = delta;
        p->transmissionDb += fmax(0.0, o->TransmissionLoss);
    }
}

EXPORT void Nord2000_Initialize(void) {}

EXPORT void Nord2000_ComputeBatch(const KernelSnapshotNative *snap, KernelResultNative *res) {
    if (!snap || !res || !res->TotalLevels) return;
    int nr = res->NumReceivers < snap->NumReceivers ? res->NumReceivers : snap->NumReceivers;
    if (nr <= 0) return;
    int ns = snap->NumSources;
    int srcOk = ns > 0 && snap->SourceX && snap->SourceY && snap->SourceZ && snap->SourceLw;
    int recOk = snap->ReceiverX && snap->ReceiverY && snap->ReceiverZ;
    double z0 = snap->Z0 > 0 ? snap->Z0 : 0.05;
    double rh = snap->RelHumidity;

    /* Weather classes: the snapshot's, else one neutral class of the lin-log profile. */
    int nm = snap->NumMeteo > 0 && snap->MeteoClasses ? snap->NumMeteo : 1;
    Meteo *met = calloc((size_t)nm, sizeof(Meteo));
    if (!met) return;
    double wsum = 0;
    if (snap->NumMeteo > 0 && snap->MeteoClasses) {
        for (int k = 0; k < nm; k++) {
            const MeteoDataNative *m = &snap->MeteoClasses[k];
            meteo_set(&met[k], m->Weight > 0 ? m->Weight : 0, m->Temperature, m->Humidity > 0 ? m->Humidity : rh,
                      snap->AirPressure, m->TGradient, m->WindSpeed, m->WindDir, snap->LinLogA);
            wsum += met[k].weight;
        }
    } else {
        meteo_set(&met[0], 1.0, snap->TempCelsius, rh, snap->AirPressure, 0.0, 0.0, 0.0, snap->LinLogA);
        wsum = 1.0;
    }
    if (wsum <= 0) { for (int k = 0; k < nm; k++) met[k].weight = 1.0; wsum = nm; }

#pragma omp parallel for schedule(dynamic, 16)
    for (int r = 0; r < nr; r++) {
        double energy[NUM_BANDS];
        float bestDb[NUM_BANDS];
        TermDebugData best[NUM_BANDS];
        memset(energy, 0, sizeof energy);
        for (int b = 0; b < NUM_BANDS; b++) { bestDb[b] = -INFINITY; memset(&best[b], 0, sizeof best[b]); best[b].ReceiverIndex = r; }
        /* Per-receiver weather, when given, replaces the neutral class. */
        int perReceiver = snap->NumMeteo <= 0 && (snap->ReceiverWindSpeed || snap->ReceiverTemp);
        Meteo local = met[0];
        if (perReceiver)
            meteo_set(&local, 1.0, snap->ReceiverTemp ? snap->ReceiverTemp[r] : snap->TempCelsius, rh, snap->AirPressure, 0.0,
                      snap->ReceiverWindSpeed ? snap->ReceiverWindSpeed[r] : 0.0,
                      snap->ReceiverWindDir ? snap->ReceiverWindDir[r] : 0.0, snap->LinLogA);
        for (int si = 0; srcOk && recOk && si < ns; si++) {
            Path p;
            pair_path(snap, si, r, &p);
            double spreading = 20.0 * log10(p.d) + 11.0;
            for (int k = 0; k < nm; k++) {
                const Meteo *m = perReceiver ? &local : &met[k];
                double wind = m->windSpeed * cos((m->windDir - p.bearingDeg) * M_PI / 180.0);
                double gradB = snap->LinLogB + wind / log(10.0 / z0);
                double g = m->gradA + gradB / (p.hm + z0);
                double sag = p.d * p.d * fabs(g) / (8.0 * m->c0);
                double hm = fmax(p.hm, 0.01);
                double ground = p.groundDb, meteo = 0;
                if (g > 0 && ground > 0) ground *= fmax(0.0, 1.0 - sag / hm);
                else if (g < 0 && sag > hm) meteo = fmin(20.0, 10.0 * log10(sag / hm));
                for (int b = 0; b < NUM_BANDS; b++) {
                    double lw = snap->SourceLw[(size_t)si * NUM_BANDS + b];
                    if (!isfinite(lw) || lw <= -900) continue;
                    double absorption = m->alpha[b] * p.d;
                    double excess = ground, diffraction = 0;
                    if (p.blocked) {
                        double lambda = m->c0 / kBandHz[b];
                        double dzb = fmin(p.wallsCrossed >= 2 ? 25.0 : 20.0, 10.0 * log10(3.0 + 20.0 * p.pathDiff / lambda));
                        double over = ground + fmax(0.0, dzb - ground);
                        double through = ground + p.transmissionDb;
                        excess = -10.0 * log10(pow(10.0, -over / 10.0) + pow(10.0, -through / 10.0));
                        diffraction = excess - ground;
                    }
                    double level = lw - spreading - absorption - excess - meteo;
                    energy[b] += m->weight / wsum * pow(10.0, level / 10.0);
                    if (level > bestDb[b]) {
                        bestDb[b] = (float)level;
                        best[b].SpreadingDb = (float)spreading;
                        best[b].AbsorptionDb = (float)absorption;
                        best[b].GroundDb = (float)ground;
                        best[b].DiffractionDb = (float)diffraction;
                        best[b].MeteoDb = (float)meteo;
                    }
                }
            }
        }
        double totalA = 0;
        for (int b = 0; b < NUM_BANDS; b++) {
            totalA += energy[b] * pow(10.0, kAWeight[b] / 10.0);
            if (res->SpectralLevels)
                res->SpectralLevels[(size_t)r * NUM_BANDS + b] = energy[b] > 0 ? (float)(10.0 * log10(energy[b])) : NO_LEVEL;
            if (res->DebugData) res->DebugData[(size_t)r * NUM_BANDS + b] = best[b];
        }
        res->TotalLevels[r] = totalA > 0 ? (float)(10.0 * log10(totalA)) : NO_LEVEL;
    }
    free(met);
}
