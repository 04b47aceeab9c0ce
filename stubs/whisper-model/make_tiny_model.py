#!/usr/bin/env python3
# Stands in for a downloadable Whisper GGML model (ggml-*.bin from HuggingFace): writes a tiny
# model in the ggml layout whisper.cpp loads (magic, hparams, mel filters, vocab, tensors) with
# random weights, small sizes and the standard English vocabulary size (51864). Its text is
# meaningless. Usage: make_tiny_model.py OUT.bin [seed]
import random, struct, sys

out = sys.argv[1] if len(sys.argv) > 1 else "ggml-tiny-random.bin"
rnd = random.Random(int(sys.argv[2]) if len(sys.argv) > 2 else 1)

N_VOCAB, N_TEXT_TOKENS = 51864, 50256          # ids >= 50256 are the special/timestamp tokens
N_AUDIO_CTX, N_TEXT_CTX, N_STATE, N_HEAD, N_LAYER, N_MELS = 1500, 448, 64, 2, 1, 80
F32, F16 = 0, 1

def f16_random(n, exps):
    # random halves: low byte random, high byte = sign | exponent from exps | 2 mantissa bits
    hi_table = bytes((s << 7) | (exps[(b >> 3) % len(exps)] << 2) | (b & 3) for b in range(256) for s in [b >> 7])
    buf = bytearray(2 * n)
    buf[0::2] = rnd.randbytes(n)
    buf[1::2] = rnd.randbytes(n).translate(hi_table)
    return bytes(buf)

def f32(values):
    return struct.pack("<%df" % len(values), *values)

def f32_random(n, scale):
    return f32([rnd.uniform(-scale, scale) for _ in range(n)])

tensors = []  # (name, ne, ttype, data)

def add(name, ne, ttype, data):
    tensors.append((name, ne, ttype, data))

def n_of(ne):
    n = 1
    for d in ne:
        n *= d
    return n

def matrix(name, ne):            # weight matrices are stored in f16 (ftype 1)
    add(name, ne, F16, f16_random(n_of(ne), [9, 10, 11]))

def vector(name, n, value=None):
    add(name, [n], F32, f32([value] * n) if value is not None else f32_random(n, 0.05))

S = N_STATE
add("encoder.positional_embedding", [S, N_AUDIO_CTX], F32, f32_random(S * N_AUDIO_CTX, 0.1))
matrix("encoder.conv1.weight", [3, N_MELS, S])
add("encoder.conv1.bias", [1, S], F32, f32_random(S, 0.05))
matrix("encoder.conv2.weight", [3, S, S])
add("encoder.conv2.bias", [1, S], F32, f32_random(S, 0.05))
vector("encoder.ln_post.weight", S, 1.0)
vector("encoder.ln_post.bias", S, 0.0)

def block(prefix, cross):
    parts = ["attn"] + (["cross_attn"] if cross else [])
    for p in parts:
        vector(f"{prefix}.{p}_ln.weight", S, 1.0)
        vector(f"{prefix}.{p}_ln.bias", S, 0.0)
        for w in ["query", "key", "value", "out"]:
            matrix(f"{prefix}.{p}.{w}.weight", [S, S])
            if w != "key":
                vector(f"{prefix}.{p}.{w}.bias", S)
    vector(f"{prefix}.mlp_ln.weight", S, 1.0)
    vector(f"{prefix}.mlp_ln.bias", S, 0.0)
    matrix(f"{prefix}.mlp.0.weight", [S, 4 * S])
    vector(f"{prefix}.mlp.0.bias", 4 * S)
    matrix(f"{prefix}.mlp.2.weight", [4 * S, S])
    vector(f"{prefix}.mlp.2.bias", S)

for i in range(N_LAYER):
    block(f"encoder.blocks.{i}", False)

add("decoder.positional_embedding", [S, N_TEXT_CTX], F32, f32_random(S * N_TEXT_CTX, 0.1))
# Word-token rows get large weights; the single-character rows (0-255) and the special/timestamp
# rows get zeros, so greedy decoding picks words instead of ending at once.
te = bytes(2 * S * 256) + f16_random(S * (N_TEXT_TOKENS - 256), [14]) + bytes(2 * S * (N_VOCAB - N_TEXT_TOKENS))
add("decoder.token_embedding.weight", [S, N_VOCAB], F16, te)
vector("decoder.ln.weight", S, 1.0)
vector("decoder.ln.bias", S, 0.0)
for i in range(N_LAYER):
    block(f"decoder.blocks.{i}", True)

SYL = ["ka", "lo", "mi", "ne", "ru", "sa", "to", "vi", "de", "po", "zu", "ha", "ri", "ben", "mor", "tal"]

with open(out, "wb") as f:
    f.write(struct.pack("<I", 0x67676D6C))
    f.write(struct.pack("<11i", N_VOCAB, N_AUDIO_CTX, S, N_HEAD, N_LAYER, N_TEXT_CTX, S, N_HEAD, N_LAYER, N_MELS, F16))
    n_fft = 201
    f.write(struct.pack("<2i", N_MELS, n_fft))
    # triangular mel-like filters over the 201 FFT bins
    filt = []
    for m in range(N_MELS):
        c = 1 + m * (n_fft - 2) / N_MELS
        filt += [max(0.0, 1.0 - abs(k - c) / 2.5) for k in range(n_fft)]
    f.write(f32(filt))
    f.write(struct.pack("<i", N_TEXT_TOKENS))
    for i in range(N_TEXT_TOKENS):
        # 0-94: printable ASCII (whisper.cpp looks up " " and the prompt tokenizer falls back to
        # single characters); the rest: made-up words
        word = chr(32 + i) if i < 95 else (" " if i % 3 == 0 else "") + SYL[i % 16] + SYL[(i // 16) % 16] + SYL[(i // 256) % 16]
        b = word.encode()
        f.write(struct.pack("<I", len(b)) + b)
    for name, ne, ttype, data in tensors:
        nb = name.encode()
        f.write(struct.pack("<3i", len(ne), len(nb), ttype))
        f.write(struct.pack("<%di" % len(ne), *ne))
        f.write(nb)
        f.write(data)
print(out)
