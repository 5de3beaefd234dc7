#!/usr/bin/env python3
"""STAND-IN for a real Whisper model, whose weights can't be downloaded here.

Writes a tiny whisper.cpp ggml model with random weights: Whisper.net loads it and runs real
inference with it, but its transcript is token soup. Usage: make_tiny_model.py OUTPUT [SEED]
"""
import random
import struct
import sys

STATE, AUDIO_CTX, TEXT_CTX, VOCAB, LAYERS, MELS = 16, 1500, 448, 51865, 4, 80


def tensor(out, rng, name, dims, f16):
    count = 1
    for d in dims:
        count *= d
    out.write(struct.pack("<3i", len(dims), len(name), 1 if f16 else 0))
    out.write(struct.pack(f"<{len(dims)}i", *dims))
    out.write(name.encode())
    values = [rng.gauss(0, 0.3) for _ in range(count)]
    out.write(struct.pack(f"<{count}{'e' if f16 else 'f'}", *values))


def block(out, rng, prefix, cross):
    attns = ["attn", "cross_attn"] if cross else ["attn"]
    for attn in attns:
        tensor(out, rng, f"{prefix}.{attn}_ln.weight", [STATE], False)
        tensor(out, rng, f"{prefix}.{attn}_ln.bias", [STATE], False)
        for part, bias in (("query", True), ("key", False), ("value", True), ("out", True)):
            tensor(out, rng, f"{prefix}.{attn}.{part}.weight", [STATE, STATE], True)
            if bias:
                tensor(out, rng, f"{prefix}.{attn}.{part}.bias", [STATE], False)
    tensor(out, rng, f"{prefix}.mlp_ln.weight", [STATE], False)
    tensor(out, rng, f"{prefix}.mlp_ln.bias", [STATE], False)
    tensor(out, rng, f"{prefix}.mlp.0.weight", [STATE, 4 * STATE], True)
    tensor(out, rng, f"{prefix}.mlp.0.bias", [4 * STATE], False)
    tensor(out, rng, f"{prefix}.mlp.2.weight", [4 * STATE, STATE], True)
    tensor(out, rng, f"{prefix}.mlp.2.bias", [STATE], False)


def main(path, seed=1):
    rng = random.Random(seed)
    with open(path, "wb") as out:
        out.write(struct.pack("<I", 0x67676D6C))
        out.write(struct.pack("<11i", VOCAB, AUDIO_CTX, STATE, 1, LAYERS, TEXT_CTX, STATE, 1, LAYERS, MELS, 1))
        out.write(struct.pack("<2i", MELS, 201))
        out.write(struct.pack(f"<{MELS * 201}f", *[rng.random() * 0.01 for _ in range(MELS * 201)]))
        # whisper.cpp needs one token that is exactly " "; the rest are Persian letters and digits.
        letters = "ابپتثجچحخدذرزژسشصضطظعغفقکگلمنوهی"
        tokens = [b" "] + [(" " + letters[i % len(letters)] + letters[i // len(letters) % len(letters)] + str(i)).encode() for i in range(1, 50257)]
        out.write(struct.pack("<i", len(tokens)))
        for token in tokens:
            out.write(struct.pack("<I", len(token)) + token)
        tensor(out, rng, "encoder.positional_embedding", [STATE, AUDIO_CTX], False)
        tensor(out, rng, "encoder.conv1.weight", [3, MELS, STATE], True)
        tensor(out, rng, "encoder.conv1.bias", [1, STATE], False)
        tensor(out, rng, "encoder.conv2.weight", [3, STATE, STATE], True)
        tensor(out, rng, "encoder.conv2.bias", [1, STATE], False)
        tensor(out, rng, "encoder.ln_post.weight", [STATE], False)
        tensor(out, rng, "encoder.ln_post.bias", [STATE], False)
        tensor(out, rng, "decoder.positional_embedding", [STATE, TEXT_CTX], False)
        tensor(out, rng, "decoder.token_embedding.weight", [STATE, VOCAB], True)
        tensor(out, rng, "decoder.ln.weight", [STATE], False)
        tensor(out, rng, "decoder.ln.bias", [STATE], False)
        for i in range(LAYERS):
            block(out, rng, f"encoder.blocks.{i}", False)
        for i in range(LAYERS):
            block(out, rng, f"decoder.blocks.{i}", True)


if __name__ == "__main__":
    main(sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 1)
