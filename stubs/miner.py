#!/usr/bin/env python3
# Stand-in for the GPU miner that DesktopMiner starts inside WSL. The real one needs a GPU and the
# coin's mining pool, neither of which can be had here, so this hashes on the CPU and counts its own
# shares. It checks the wallet's SS58 checksum (exit 22 when wrong), reads the card through
# nvidia-smi.exe, prints a JSON stats line about every 5 seconds or a "Retrying" line when the card
# can't be mined, and exits 0 once standard input is closed when run with --stop-on-stdin-eof.
import argparse, hashlib, json, subprocess, sys, threading, time

ALPHABET = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz"
SHARE_TARGET = 1 << 44  # a hash whose first 8 bytes read below this is a share: about 1 in 2^20
ROUND = 5.0


def checksum_ok(address):
    if address.startswith("SVY"):
        address = address[3:]
    number = 0
    try:
        for char in address:
            number = number * 58 + ALPHABET.index(char)
        raw = number.to_bytes(35, "big")
    except (ValueError, OverflowError):
        return False
    return hashlib.blake2b(b"SS58PRE" + raw[:33]).digest()[:2] == raw[33:]


def card_problem(args):
    """Returns (temperature, None) when the card can be mined, else (None, why)."""
    try:
        done = subprocess.run(["nvidia-smi.exe", "-i", args.gpu, "--query-gpu=temperature.gpu,power.limit",
                               "--format=csv,noheader,nounits"], capture_output=True, text=True, timeout=10)
    except (OSError, subprocess.TimeoutExpired) as error:
        return None, "nvidia-smi.exe failed: %s" % error
    if done.returncode != 0:
        return None, "nvidia-smi.exe failed: " + (done.stderr or done.stdout).strip()
    try:
        temp, limit = [float(value) for value in done.stdout.strip().split(",")]
    except ValueError:
        return None, "nvidia-smi.exe gave no temperature and power limit: " + done.stdout.strip()
    if temp > args.max_temp:
        return None, "GPU temperature %g C is above --max-temp %g" % (temp, args.max_temp)
    if args.max_watts is not None and limit > args.max_watts:
        return None, "GPU power limit %g W is above --max-watts %g" % (limit, args.max_watts)
    return int(round(temp)), None


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--stop-on-stdin-eof", action="store_true")
    parser.add_argument("--wallet", required=True)
    parser.add_argument("--worker", required=True)
    parser.add_argument("--gpu", required=True)
    parser.add_argument("--max-temp", type=float, required=True)
    parser.add_argument("--max-watts", type=float)
    args = parser.parse_args()
    if not checksum_ok(args.wallet):
        print("Wallet address checksum is invalid: " + args.wallet, flush=True)
        sys.exit(22)

    stop = threading.Event()
    if args.stop_on_stdin_eof:
        def watch_stdin():
            while sys.stdin.buffer.read(4096):
                pass
            stop.set()
        threading.Thread(target=watch_stdin, daemon=True).start()

    prefix = (args.wallet + ":" + args.worker + ":").encode()
    nonce = accepted = height = 0
    while not stop.is_set():
        temp, why = card_problem(args)
        if why:
            print("Retrying in %g s: %s" % (ROUND, why), flush=True)
            stop.wait(ROUND)
            continue
        height += 1
        begin = time.monotonic()
        first = nonce
        while not stop.is_set() and time.monotonic() - begin < ROUND:
            for _ in range(10000):
                digest = hashlib.sha256(prefix + str(nonce).encode()).digest()
                nonce += 1
                if int.from_bytes(digest[:8], "big") < SHARE_TARGET:
                    accepted += 1
        if not stop.is_set():
            hps = (nonce - first) / (time.monotonic() - begin)
            print(json.dumps({"hps": round(hps), "temp": temp, "accepted": accepted, "height": height}), flush=True)


if __name__ == "__main__":
    main()
