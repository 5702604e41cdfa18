"""CyroLix local analysis worker: python3 pitch_worker.py <mono PCM16 WAV>.

Prints AudioFeatures JSON (SchemaVersion 1) on stdout: YIN pitch frames, RMS energy frames and
attack times from energy rises. Parameters come from config.json beside this script. Errors go to
stderr as one readable line with exit code 1.
"""
import json
import os
import struct
import sys

import numpy as np


def read_wav(path):
    with open(path, "rb") as f:
        data = f.read()
    if len(data) < 12 or data[:4] != b"RIFF" or data[8:12] != b"WAVE":
        raise ValueError("The file is not a readable WAV recording.")
    fmt, samples, pos = None, None, 12
    while pos + 8 <= len(data):
        cid, size = data[pos:pos + 4], struct.unpack_from("<I", data, pos + 4)[0]
        body = data[pos + 8:pos + 8 + size]
        if cid == b"fmt " and len(body) >= 16:
            fmt = struct.unpack_from("<HHIIHH", body)
            if fmt[0] == 0xFFFE and len(body) >= 40 and body[24:26] == b"\x01\x00":
                fmt = (1,) + fmt[1:]
        elif cid == b"data" and samples is None:
            samples = body[:len(body) // 2 * 2]
        pos += 8 + size + (size & 1)
    if fmt is None or samples is None:
        raise ValueError("The WAV file has no format or data chunk.")
    kind, channels, rate, _, _, bits = fmt
    if kind != 1 or channels != 1 or bits != 16 or rate not in (44100, 48000):
        raise ValueError("Use a mono PCM16 WAV at 44.1 or 48 kHz.")
    x = np.frombuffer(samples, dtype="<i2").astype(np.float64) / 32768.0
    if x.size == 0 or x.size / rate > 40:
        raise ValueError("The recording must be nonempty and no longer than 40 seconds.")
    return x, rate


def frame_times(count, hop, rate):
    return np.arange(count // hop + 1) * hop / rate


def energy(x, rate, cfg):
    hop = max(1, round(cfg["energy_hop_seconds"] * rate))
    half = max(1, round(cfg["energy_window_seconds"] * rate / 2))
    times = frame_times(x.size, hop, rate)
    centers = np.arange(times.size) * hop
    cs = np.concatenate(([0.0], np.cumsum(x * x)))
    lo, hi = np.clip(centers - half, 0, x.size), np.clip(centers + half, 0, x.size)
    # Windows are centred on the frame time and count the zero padding past either end.
    rms = np.sqrt(np.maximum(cs[hi] - cs[lo], 0) / (2 * half))
    return times, rms


def attacks(times, rms, cfg):
    hop = times[1] - times[0] if times.size > 1 else 1.0
    back = max(1, round(cfg["attack_lookback_seconds"] / hop))
    floor = rms.max() * cfg["silence_ratio"] + 1e-9
    log = np.log(rms + floor)
    padded = np.concatenate((np.full(back, log[0]), log))
    windows = np.lib.stride_tricks.sliding_window_view(padded[:-1], back)
    rise = log - windows.min(axis=1)
    # Last minimum of the look-back window, so the attack marks where the rise begins.
    start = np.arange(log.size) - back + (back - 1 - np.argmin(windows[:, ::-1], axis=1))
    peak = (rise > np.log(cfg["attack_rise_ratio"])) & (rms > floor)
    peak &= (rise >= np.concatenate(([-np.inf], rise[:-1]))) & (rise > np.concatenate((rise[1:], [-np.inf])))
    result = []
    for i in np.flatnonzero(peak):
        t = times[max(0, start[i])]
        if not result or t - result[-1] >= cfg["attack_spacing_seconds"]:
            result.append(t)
    return result


def pitch(x, rate, cfg):
    hop = max(1, round(cfg["pitch_hop_seconds"] * rate))
    tau_max = int(np.ceil(rate / cfg["min_frequency_hz"]))
    tau_min = max(2, int(rate // cfg["max_frequency_hz"]))
    width, length = tau_max, 2 * tau_max
    times = frame_times(x.size, hop, rate)
    padded = np.concatenate((np.zeros(length // 2), x, np.zeros(length)))
    frames = np.lib.stride_tricks.sliding_window_view(padded, length)[::hop][:times.size]
    nfft = 1 << (length - 1).bit_length()
    taus = np.arange(tau_max + 1)
    freqs, loudness = np.full(times.size, np.nan), np.zeros(times.size)
    for a in range(0, times.size, 256):
        f = frames[a:a + 256]
        # YIN difference d(tau) = e0 + e(tau) - 2 r(tau), with r from one FFT correlation.
        r = np.fft.irfft(np.fft.rfft(f, nfft) * np.conj(np.fft.rfft(f[:, :width], nfft)), nfft)[:, :tau_max + 1]
        cs = np.concatenate((np.zeros((f.shape[0], 1)), np.cumsum(f * f, axis=1)), axis=1)
        loudness[a:a + f.shape[0]] = np.sqrt(cs[:, width] / width)
        d = np.maximum(cs[:, [width]] + cs[:, taus + width] - cs[:, taus] - 2 * r, 0)
        d[:, 0] = 0
        total = np.cumsum(d, axis=1)
        cmnd = np.ones_like(d)
        ok = total[:, 1:] > 1e-12
        cmnd[:, 1:][ok] = (d[:, 1:] * taus[1:] / np.where(ok, total[:, 1:], 1))[ok]
        band = cmnd[:, tau_min:tau_max]
        # First dip under the threshold, followed down to its local minimum.
        dip = (band < cfg["yin_threshold"]) & (band <= cmnd[:, tau_min + 1:tau_max + 1])
        found = dip.any(axis=1)
        rows = np.flatnonzero(found)
        tau = np.argmax(dip[rows], axis=1) + tau_min
        prev, mid, nxt = cmnd[rows, tau - 1], cmnd[rows, tau], cmnd[rows, tau + 1]
        den = prev - 2 * mid + nxt
        shift = np.where(np.abs(den) > 1e-12, 0.5 * (prev - nxt) / np.where(np.abs(den) > 1e-12, den, 1), 0)
        freqs[a + rows] = rate / (tau + np.clip(shift, -1, 1))
    voiced = np.isfinite(freqs) & (loudness > loudness.max(initial=0) * cfg["silence_ratio"])
    return times, np.where(voiced, freqs, np.nan), voiced


def main(argv):
    if len(argv) != 2:
        raise ValueError("Usage: pitch_worker.py <audio.wav>")
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "config.json"), encoding="utf-8") as f:
        cfg = json.load(f)
    x, rate = read_wav(argv[1])
    duration = x.size / rate
    p_times, freqs, voiced = pitch(x, rate, cfg)
    e_times, rms = energy(x, rate, cfg)
    features = {
        "SchemaVersion": 1,
        "DurationSeconds": duration,
        "PitchFrames": [{"TimeSeconds": float(t), "FrequencyHz": float(hz) if v else None, "Voiced": bool(v)}
                        for t, hz, v in zip(p_times, freqs, voiced)],
        "EnergyFrames": [{"TimeSeconds": float(t), "Rms": float(v)} for t, v in zip(e_times, rms)],
        "AttackSeconds": [float(t) for t in attacks(e_times, rms, cfg)],
        "SpectralReattackSeconds": [],
        "FastPhraseRegions": [],
        "LocalTransitionRegions": [],
        "GapFill": None,
    }
    json.dump(features, sys.stdout, allow_nan=False, separators=(",", ":"))


if __name__ == "__main__":
    try:
        main(sys.argv)
    except Exception as error:
        print(f"Analysis failed: {error}", file=sys.stderr)
        sys.exit(1)
