/*
 * Holds GLSL 3.30 shader source strings for an OpenGL pipeline: an instanced object pass, a
 * full-screen background pass and a post pass. The object vertex shader takes per-vertex position,
 * normal, an aux vector and a material code, plus five per-instance vec4s: i0–i3 form the model
 * matrix and i4 packs hue, weight, amplitude and a tint code. The object and background fragment
 * shaders write unclamped linear colour and share the uniforms T and the palette c0, c1, c2.
 * PostFS then reads that colour from the sampler hdr. That texture needs a mip chain down to level
 * 6 for the bloom taps. PostFS outputs either gamma-encoded SDR or PQ-encoded BT.2020.
 */
namespace MuertosSaver
{
    /// <summary>
    /// Only ObjVS deforms geometry. For kind 2, flame vertices (in_mat between 5.5 and 6.5) sway by
    /// in_aux.x squared, so the base (w=0) stays put and the tip (w=1) moves most. At w=0.5 the x
    /// offset peaks near 0.25×0.05=0.0125 before the norm scale. Kinds 3, 4 and 8 push every vertex
    /// along in_aux by i4.z. The offset position is then scaled by norm and moved into view space
    /// by view times the instance matrix. The untouched in_pos and in_nrm go to the fragment
    /// shader, so object-space patterns stay fixed to the mesh while it bends.
    /// </summary>
    internal static class Shaders
    {
        // ---------------------------------------------------------------- object shader (scene objects)
        public const string ObjVS = @"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z, ph = i4.x*40.0;
    if (kind == 2 && in_mat > 5.5 && in_mat < 6.5) {
        float w = in_aux.x;
        p.x += w*w*(0.035*sin(T*5.0 + ph) + 0.015*sin(T*11.0 + ph*1.3));
        p.z += w*w*0.02*sin(T*6.0 + ph*0.7);
        p.xz *= 1.0 + 0.10*sin(T*14.0 + ph + w*5.0)*w;
    } else if (kind == 3 || kind == 4 || kind == 8) {
        p += in_aux*A;
    }
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}";

        /// <summary>
        /// Picks one material per fragment by checking v_mat against half-integer thresholds, so
        /// code 0 is skull, 3 petals, 6 flame, 9 papel picado and anything from 18.5 up is raised
        /// paint. shade() adds five directional lights, each with GGX specular, Schlick Fresnel and
        /// a Smith-style G term. On top it adds an env() reflection, fading as roughness rises, and
        /// a small ambient term. v_t packs a quilt tint as code×2 plus amount: v_t=5.4 gives
        /// tcode=2 (orange) and tamt=1.4, so the blend factor min(1, 1.47) fully replaces the
        /// colour. Fragments from camD+0.8 to camD+3 beyond the camera dim down to 0.35.
        /// </summary>
        public const string ObjFS = @"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform int kind;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(0.4472, 0.7454, 0.4969);
const vec3 KEY2 = vec3(-0.62, 0.45, 0.64);
const vec3 WARM = vec3(1.0, 0.78, 0.50);
// bright fiesta colours: magenta, marigold, turquoise, yellow, green, violet
vec3 fiesta(float s){
    int k = int(floor(fract(s)*6.0));
    if (k == 0) return vec3(1.0, 0.08, 0.55);
    if (k == 1) return vec3(1.0, 0.45, 0.02);
    if (k == 2) return vec3(0.0, 0.78, 0.75);
    if (k == 3) return vec3(1.0, 0.85, 0.05);
    if (k == 4) return vec3(0.25, 0.85, 0.15);
    return vec3(0.55, 0.15, 1.0);
}
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*0.6, mix(c2*3.0, c1*0.4, 0.4), smoothstep(0.2, 1.0, y)) + c0*0.5*pow(max(R.z, 0.0), 3.0);
    e += WARM*10.0*pow(max(dot(R, KEY), 0.0), 260.0);
    e += c0*4.0*pow(max(dot(R, normalize(vec3(-0.8, 0.1, 0.5))), 0.0), 100.0);
    e += c1*3.5*pow(max(dot(R, normalize(vec3(0.8, -0.1, 0.5))), 0.0), 100.0);
    float a = atan(R.y, R.x)*7.0 + T*0.15;
    e += vec3(1.0, 0.6, 0.25)*2.5*smoothstep(0.93, 1.0, cos(a))*smoothstep(0.1, 0.4, R.z)*smoothstep(0.1, -0.3, R.y);   // candle flames below
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, KEY, WARM*1.6, alb, rough, metal);
    col += light(N, V, normalize(KEY2), vec3(0.85, 0.75, 1.0)*0.75, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*2.2*(1.0 + 1.0*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*1.5, alb, rough, metal);
    col += light(N, V, normalize(vec3(0.0, -0.8, 0.6)), vec3(1.0, 0.55, 0.2)*0.6, alb, rough, metal);     // candlelight from below
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2*2.0, c0*0.5, N.y*0.5 + 0.5)*0.18;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
float n3(vec3 p){ vec3 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(mix(h13(i), h13(i + vec3(1,0,0)), f.x), mix(h13(i + vec3(0,1,0)), h13(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h13(i + vec3(0,0,1)), h13(i + vec3(1,0,1)), f.x), mix(h13(i + vec3(0,1,1)), h13(i + vec3(1,1,1)), f.x), f.y), f.z); }
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, KEY), 0.0), pw) + 0.6*pow(max(dot(R, normalize(KEY2)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*30.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
// a painted flower: petals round centre c (radius r, n petals); returns coverage 0..1 of petals, and the centre dot in .y
vec2 flower(vec2 p, vec2 c, float r, float n){
    vec2 d = p - c; float rr = length(d), a = atan(d.y, d.x);
    float pet = smoothstep(0.004, -0.004, rr - r*(0.55 + 0.45*abs(cos(a*n*0.5))));
    float ctr = smoothstep(0.004, -0.004, rr - r*0.32);
    return vec2(pet, ctr);
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.5);
    vec3 col;
    if (m < 0.5) {                                   // sugar skull: white glazed ceramic, shadowed round the sockets
        float cav = 0.0;
        float sockEdge = 0.0;
        for (int s = -1; s <= 1; s += 2) {
            float re = length((v_obj.xy - vec2(float(s)*0.17, -0.093))/vec2(0.14, 0.135));
            cav = max(cav, smoothstep(1.8, 0.9, re));
            sockEdge = max(sockEdge, smoothstep(1.10, 0.95, re)*smoothstep(0.0, 0.2, v_obj.z));
        }
        vec3 alb = vec3(0.96, 0.94, 0.90)*(1.0 - 0.10*n3(v_obj*20.0));
        vec3 F = fresnel(vec3(0.04), nv);
        col = shade(N, V, alb, 0.45, 0.0)*(1.0 - 0.35*cav) + env(reflect(-V, N))*F*1.3 + glint(N, V, 260.0, v_hue, vec3(1.0, 0.97, 0.92))*0.9
            + mix(c0, vec3(1.0), 0.5)*rim*0.25*pulse;
        col = mix(col, vec3(0.008, 0.006, 0.008), sockEdge);
    } else if (m < 1.5) {                            // the hollow socket: black
        col = vec3(0.008, 0.006, 0.008) + c0*rim*0.15;
    } else if (m < 2.5) {                            // dark: nose, mouth, wicks, bodies, strings
        col = shade(N, V, vec3(0.03, 0.02, 0.035), 0.3, 0.0) + c0*rim*0.2;
    } else if (m < 3.5) {                            // petals: marigold orange-gold, or a dahlia in fiesta colours
        vec3 pc = kind == 1 ? mix(vec3(1.0, 0.32, 0.0), vec3(1.0, 0.70, 0.05), n3(v_obj*14.0)) : mix(fiesta(v_hue*6.0 + 0.0), vec3(1.0, 0.9, 0.8), 0.25*smoothstep(0.1, 0.5, length(v_obj.xy)));
        float ruf = n3(v_obj*40.0);
        col = shade(N, V, pc*(0.8 + 0.3*ruf), 0.55, 0.0) + pc*(0.15 + 0.35*kick) + mix(pc, c0, 0.3)*rim*1.3*pulse;
    } else if (m < 4.5) {                            // leaves and stems
        vec3 alb = mix(vec3(0.05, 0.35, 0.06), vec3(0.20, 0.55, 0.10), n3(v_obj*10.0));
        col = shade(N, V, alb, 0.5, 0.0) + mix(alb, c0, 0.5)*rim*0.6;
    } else if (m < 5.5) {                            // candle wax, glowing warm near the flame
        float hot = smoothstep(0.0, 0.5, v_obj.y + 0.2);
        vec3 alb = mix(vec3(0.95, 0.90, 0.78), fiesta(v_hue*6.0 + 0.1)*0.9 + 0.1, step(0.62, fract(v_hue*3.0)));
        col = shade(N, V, alb, 0.45, 0.0) + vec3(1.0, 0.65, 0.3)*(0.25 + 0.9*hot*hot)*(0.85 + 0.15*sin(T*9.0 + v_hue*30.0)) + c0*rim*0.4;
    } else if (m < 6.5) {                            // flame: white-gold core, orange edge, flickering
        float w = v_aux.x;
        vec3 fc = mix(vec3(1.0, 0.92, 0.70), vec3(1.0, 0.42, 0.06), smoothstep(0.1, 0.9, w));
        float fl = 0.85 + 0.15*sin(T*19.0 + v_obj.y*30.0 + v_hue*60.0);
        col = fc*(9.0*(1.0 - w)*(1.0 - w) + 1.5)*fl*(0.55 + 0.45*pow(nv, 0.6))*(1.0 + 0.3*kick);
    } else if (m < 7.5) {                            // monarch wing: orange with black veins
        float an = atan(v_obj.y, abs(v_obj.x));
        float vein = smoothstep(0.93, 1.0, abs(sin(an*7.0 + length(v_obj.xy)*2.0)));
        vec3 alb = mix(vec3(1.0, 0.22, 0.0), vec3(1.0, 0.42, 0.02), smoothstep(0.1, 0.5, length(v_obj.xy)));
        alb = mix(alb, vec3(0.02), vein*0.9);
        float back = pow(max(dot(-N, KEY), 0.0), 1.5) + 0.5*rim;
        col = shade(N, V, alb, 0.5, 0.0) + alb*back*1.3*(1.0 + 0.4*kick) + alb*0.12;
    } else if (m < 8.5) {                            // black wing border with white dots
        float dots = step(0.72, h13(floor(v_obj*26.0)))*smoothstep(0.25, 0.45, length(v_obj.xy));
        col = shade(N, V, mix(vec3(0.02, 0.02, 0.025), vec3(0.95), dots), 0.45, 0.0) + c0*rim*0.3;
    } else if (m < 9.5) {                            // papel picado: tissue paper with cut-out flowers, diamonds and scallops
        vec2 q = v_obj.xy;
        if (q.y < -0.285 + 0.03*abs(sin(q.x*30.0))) discard;
        float inner = step(abs(q.x), 0.36)*step(-0.24, q.y)*step(q.y, 0.25);
        float r = length(q - vec2(0.0, 0.01)), an = atan(q.y - 0.01, q.x);
        if (inner > 0.5 && r < 0.13 && r > 0.035 && cos(an*8.0) > 0.25 - 2.0*(r - 0.08)*(r - 0.08)*30.0) discard;
        vec2 g = fract(q*vec2(8.5, 8.5) + 0.5) - 0.5;
        if (inner > 0.5 && r > 0.17 && abs(g.x) + abs(g.y) < 0.2) discard;
        vec3 pc = fiesta(v_hue*6.0);
        float back = pow(max(dot(-N, KEY), 0.0), 1.2) + 0.6*rim;
        col = shade(N, V, pc, 0.55, 0.0) + pc*(0.35 + 0.9*back + 0.5*kick);
    } else if (m < 10.5) {                           // pan de muerto: golden crust dusted with sugar
        vec3 alb = mix(vec3(0.85, 0.50, 0.18), vec3(0.55, 0.26, 0.08), smoothstep(0.2, 0.9, N.y) * 0.6 + 0.3*n3(v_obj*18.0));
        col = shade(N, V, alb, 0.6, 0.0) + glitter(v_obj, 90.0, 0.08, vec3(1.0, 0.95, 0.85))*0.7 + c1*rim*0.4;
    } else if (m < 11.5) {                           // lacquered wood
        float grain = 0.8 + 0.2*sin(v_obj.x*60.0 + 6.0*n3(v_obj*vec3(4.0, 30.0, 4.0)));
        col = shade(N, V, vec3(0.62, 0.32, 0.12)*grain, 0.18, 0.0) + glint(N, V, 140.0, v_hue, vec3(1.0, 0.85, 0.6))*0.5 + c0*rim*0.5;
    } else if (m < 12.5) {                           // brass
        col = shade(N, V, vec3(1.0, 0.80, 0.45), 0.2, 1.0) + glint(N, V, 120.0, v_hue, vec3(1.0, 0.85, 0.5))*0.6;
    } else if (m < 13.5) {                           // painted gourd: bright bands and dots
        float band = floor(fract(v_obj.y*5.0 + 0.5)*3.0);
        vec3 alb = fiesta(v_hue*6.0 + band*0.33);
        vec2 dg = fract(vec2(atan(v_obj.z, v_obj.x)*3.0, v_obj.y*15.0)) - 0.5;
        alb = mix(alb, vec3(1.0, 0.95, 0.85), smoothstep(0.16, 0.10, length(dg)));
        col = shade(N, V, alb, 0.25, 0.0) + alb*rim*1.2*pulse + glint(N, V, 140.0, v_hue, vec3(1.0))*0.5;
    } else if (m < 14.5) {                           // iridescent hummingbird feathers
        vec3 iri = mix(vec3(0.05, 0.75, 0.30), vec3(0.05, 0.45, 0.85), 0.5 + 0.5*sin(nv*6.0 + v_obj.x*8.0));
        col = shade(N, V, iri, 0.30, 0.6) + iri*rim*1.4*pulse + glint(N, V, 90.0, v_hue, mix(iri, vec3(1.0), 0.5))*0.6;
    } else if (m < 15.5) {                           // ruby throat
        vec3 iri = mix(vec3(1.0, 0.05, 0.35), vec3(1.0, 0.40, 0.10), 0.5 + 0.5*sin(nv*8.0));
        col = shade(N, V, iri, 0.25, 0.7) + iri*(0.3 + rim*1.5)*pulse + glint(N, V, 90.0, v_hue, iri)*0.8;
    } else if (m < 16.5) {                           // dahlia centre
        col = shade(N, V, vec3(1.0, 0.80, 0.10), 0.5, 0.0) + vec3(1.0, 0.6, 0.05)*(0.3 + 0.5*kick);
    } else if (m < 17.5) {                           // embers burning deep in the skull's eyes
        float fl = 0.80 + 0.20*sin(T*3.1 + v_hue*20.0) + 0.10*sin(T*7.3 + v_hue*9.0);
        col = vec3(1.0, 0.22, 0.03)*(3.5 + 4.0*kick)*fl + vec3(1.0, 0.65, 0.2)*pow(nv, 6.0)*3.0*fl;
    } else if (m < 18.5) {                           // big glazed teeth
        vec3 F = fresnel(vec3(0.04), nv);
        col = shade(N, V, vec3(0.98, 0.97, 0.94), 0.35, 0.0) + env(reflect(-V, N))*F*1.2 + glint(N, V, 200.0, v_hue, vec3(1.0))*0.6;
    } else {                                         // raised paint, glazed: colour from the mesh, a few colourways per skull
        vec3 pc = v_aux;
        float hv = fract(v_hue*3.0);
        if (hv > 0.66) pc = pc.brg; else if (hv > 0.33) pc = pc.gbr*vec3(1.0, 0.9, 1.0);
        if (max(pc.r, max(pc.g, pc.b)) < 0.05) pc = v_aux;
        vec3 F = fresnel(vec3(0.05), nv);
        col = shade(N, V, pc, 0.30, 0.0) + pc*(0.10 + 0.25*kick) + env(reflect(-V, N))*F*1.1 + glint(N, V, 180.0, v_hue + v_obj.x, mix(pc, vec3(1.0), 0.6))*0.7;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // calavera quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(0.97, 0.93, 0.85) : tcode < 2.5 ? vec3(1.0, 0.52, 0.02) : tcode < 3.5 ? vec3(0.40, 0.10, 0.55) : vec3(1.0, 0.20, 0.60);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        float gain = tcode < 1.5 ? 1.5 : tcode < 2.5 ? 2.0 : tcode < 3.5 ? 0.42 : 1.4;
        col = mix(col, (tc*(0.10 + 1.1*lum) + tc*rim*(1.4 + 1.5*v_w))*gain, min(1.0, 1.05*tamt));
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";

        // ---------------------------------------------------------------- background
        public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

        /// <summary>
        /// Works in q, which centres the pixel (after subtracting off) and divides by height. q.y
        /// therefore spans −0.5 to 0.5 and q.x spans ±ar/2. The layers are painted in order, each
        /// over the last: sky gradient, twinkling stars in about 1.5% of 70-per-unit cells, then a
        /// moon at (0.36·ar, 0.2) with radius near 0.07. Below the noisy hill line sit candles in
        /// cells hashing above 0.93. Above come two papel picado strings drifting in opposite
        /// directions and ten bokeh spots spread across 1.05 of the width. Petals fall in cells
        /// hashing above 0.90, and a vignette darkens the corners last. At 1920×1080, ar≈1.78 puts
        /// the moon at q.x≈0.64.
        /// </summary>
        public const string BgFS = @"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float h11(float x){ return fract(sin(x*127.1)*43758.5453); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 4; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
vec3 fiesta(float s){
    int k = int(floor(fract(s)*6.0));
    if (k == 0) return vec3(1.0, 0.08, 0.55);
    if (k == 1) return vec3(1.0, 0.45, 0.02);
    if (k == 2) return vec3(0.0, 0.78, 0.75);
    if (k == 3) return vec3(1.0, 0.85, 0.05);
    if (k == 4) return vec3(0.25, 0.85, 0.15);
    return vec3(0.55, 0.15, 1.0);
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    vec3 col = mix(mix(c0, vec3(1.0, 0.3, 0.2), 0.4)*0.10 + c2*1.4, c2*0.8, smoothstep(-0.30, 0.40, q.y));
    vec2 sg = q*70.0; vec2 sc = floor(sg); float sh = h21(sc);
    col += vec3(0.9, 0.85, 1.0)*step(0.985, sh)*exp(-dot(fract(sg) - 0.5, fract(sg) - 0.5)*60.0)*(0.5 + 0.5*sin(T*2.0 + sh*50.0))*0.7;
    // a big moon with a soft halo
    vec2 mp = vec2(0.36*ar, 0.20); float md = length(q - mp);
    col += vec3(1.0, 0.85, 0.7)*0.18*exp(-md*7.0);
    col = mix(col, vec3(1.0, 0.95, 0.85)*(3.5 - 0.6*fbm((q - mp)*25.0)), smoothstep(0.072, 0.068, md));
    // hills dotted with vigil candles
    float hill = -0.22 + 0.06*fbm(vec2(q.x*2.0, 1.0)) + 0.03*sin(q.x*3.0 + 1.0);
    if (q.y < hill) {
        col = c2*0.6 + vec3(0.01, 0.004, 0.012);
        vec2 g = vec2(q.x*40.0, (q.y - hill)*60.0); vec2 c = floor(g);
        float h = h21(c);
        if (h > 0.93) {
            vec2 f = fract(g) - vec2(0.5, 0.5);
            float fl = 0.7 + 0.3*sin(T*(6.0 + 5.0*h) + h*40.0);
            col += vec3(1.0, 0.55, 0.15)*exp(-dot(f*vec2(1.0, 0.7), f*vec2(1.0, 0.7))*40.0)*fl*(1.2 + 1.5*smoothstep(-0.05, -0.30, q.y - hill))*0.6;
        }
    }
    col += vec3(1.0, 0.5, 0.15)*0.10*exp(-abs(q.y - hill)*25.0);
    // strings of papel picado swaying across the top
    for (int r = 0; r < 2; r++) {
        float fr = float(r);
        float y0 = 0.47 - 0.13*fr, sp = 0.115;
        float sag = 0.03*sin(T*0.5 + fr) ;
        float xx = q.x + 0.02*T*(fr == 0.0 ? 1.0 : -1.0);
        float idx = floor(xx/sp), lx = (fract(xx/sp) - 0.5)*sp;
        float yt = y0 - 0.035*pow(sin(xx*2.0 + fr), 2.0) + sag*0.3;
        col = mix(col, vec3(0.6), smoothstep(0.003, 0.0, abs(q.y - yt))*0.5);
        float sway = 0.02*sin(T*1.3 + idx*1.7 + fr);
        vec2 lq = vec2(lx - sway*(yt - q.y)*8.0, yt - q.y);
        if (lq.y > 0.0 && lq.y < 0.085 - 0.006*abs(sin(lq.x*120.0)) && abs(lq.x) < 0.045) {
            vec2 g = fract(lq*vec2(70.0, 70.0)) - 0.5;
            float cut = step(abs(g.x) + abs(g.y), 0.22)*step(abs(lq.x), 0.035)*step(0.012, lq.y)*step(lq.y, 0.07);
            vec3 pc = fiesta(h11(idx + fr*31.0));
            col = mix(col, pc*(0.55 + 0.25*sin(T*0.7 + idx)), 1.0 - cut);
        }
    }
    // warm candle bokeh along the bottom
    for (int k = 0; k < 10; k++) {
        float fk = float(k);
        vec2 bp = vec2((fk/9.0 - 0.5)*ar*1.05 + 0.04*sin(T*0.13 + fk), -0.45 + 0.03*sin(fk*2.1 + T*0.2));
        float d = length(q - bp);
        col += vec3(1.0, 0.55, 0.18)*0.28*exp(-d*d*900.0)*(0.75 + 0.25*sin(T*(3.0 + fk*0.7) + fk));
    }
    // marigold petals drifting down, turning as they fall
    vec2 g = (q + vec2(0.05*sin(T*0.4 + q.y*5.0), T*0.045))*vec2(18.0, 18.0); vec2 c = floor(g);
    float h = h21(c);
    if (h > 0.90) {
        vec2 f = fract(g) - 0.5 - (vec2(h21(c + 1.1), h21(c + 2.2)) - 0.5)*0.4;
        float ang = T*(1.0 + 1.5*h) + h*20.0;
        vec2 r = mat2(cos(ang), sin(ang), -sin(ang), cos(ang))*f;
        float flip = 0.4 + 0.6*abs(sin(T*2.0 + h*40.0));
        float pe = smoothstep(1.0, 0.8, length(r/vec2(0.10, 0.05*flip)));
        col = mix(col, mix(vec3(1.0, 0.42, 0.02), vec3(1.0, 0.70, 0.08), h21(c + 3.3))*(0.6 + 0.6*flip), pe);
    }
    col *= 1.0 - 0.28*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";

        // ---------------------------------------------------------------- HDR10 post: bloom, SDR-luminance mapping, BT.2020/PQ
        public const string PostFS = @"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}";
    }
}
